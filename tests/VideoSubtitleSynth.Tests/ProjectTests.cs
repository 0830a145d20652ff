/*
 * Tests saving and opening project files. A plain Save keeps the original absolute paths.
 * SaveAsync with copying puts every source into a Sources folder inside a new folder named after
 * the project, and switches the project to those copies. Launching the built program under mono
 * with a .vsp argument opens that project. NewProject builds one fixture (a clip, an image, an SRT
 * and a cover) for all three tests.
 */
using System.Diagnostics;
using VideoSubtitleSynth.Models;
using Xunit;

namespace VideoSubtitleSynth.Tests
{
    /// <summary>Jobs 2 and 3: project files saved, copied and opened.</summary>
    public class ProjectTests
    {
        private static Project NewProject(string folder)
        {
            // The SRT is copied into the test's own folder, so its mapped path is distinct from
            // the shared media.
            string srt = Path.Combine(folder, "subs.srt");
            File.Copy(Media.Srt, srt);
            var project = new Project();
            project.VideoList.Add(new VideoItem { FilePath = Media.Clip1, Duration = TimeSpan.FromSeconds(4) });
            project.Images.Add(new ImageItem { FilePath = Media.Red, EndTime = TimeSpan.FromSeconds(4) });
            // These stored cues differ from the copied file's first cue, so the load assertion
            // shows the saved cue list comes back rather than a fresh parse of the file.
            project.SrtFiles["subs.srt"] = new List<SrtItem> { new SrtItem { Index = 1, Text = "你好", EndTime = TimeSpan.FromSeconds(1) } };
            project.SrtFilePathMap["subs.srt"] = srt;
            project.CoverSettings.ImagePath = Media.Blue;
            return project;
        }

        [Fact]
        public void SaveWithoutCopyingOpensWithTheSamePaths()
        {
            string folder = Media.NewDir("project");
            string vsp = Path.Combine(folder, "plain.vsp");
            NewProject(folder).Save(vsp);

            Project loaded = Project.Load(vsp);
            Assert.Equal(Media.Clip1, loaded.VideoList.Single().FilePath);
            Assert.Equal(Media.Red, loaded.Images.Single().FilePath);
            Assert.Equal(Media.Blue, loaded.CoverSettings.ImagePath);
            Assert.Equal(Path.Combine(folder, "subs.srt"), loaded.SrtFilePathMap["subs.srt"]);
            Assert.Equal("你好", loaded.SrtFiles["subs.srt"].Single().Text);
        }

        [Fact]
        public async Task SaveWithCopiesPutsSourcesBesideTheProjectAndTheNextSaveOpensFromThem()
        {
            string folder = Media.NewDir("project");
            var reports = new List<CopyProgressReport>();
            Project project = NewProject(folder);
            // A second clip with the same file name, from another folder.
            string sameName = Path.Combine(Media.NewDir("other"), "clip1.mp4");
            // Copying Clip2 under the name clip1.mp4 forces a name clash inside Sources.
            File.Copy(Media.Clip2, sameName);
            project.VideoList.Add(new VideoItem { FilePath = sameName, Duration = TimeSpan.FromSeconds(3) });
            // The true argument asks for copies. SyncProgress appends each report on the reporting
            // thread instead of posting it the way Progress<T> does, so reports.Last() is final
            // once the await returns.
            await project.SaveAsync(Path.Combine(folder, "copied.vsp"), true, new SyncProgress(reports));

            // The project folder takes the .vsp file's name without its extension.
            string projectDir = Path.Combine(folder, "copied");
            string sources = Path.Combine(projectDir, "Sources");
            foreach (string name in new[] { "clip1.mp4", "red.png", "blue.png", "subs.srt" })
                Assert.True(File.Exists(Path.Combine(sources, name)), name);
            Assert.Equal(100, reports.Last().Progress);
            // The map leads from each source to its copy, relative to the project folder.
            Assert.Equal(Path.Combine(sources, "clip1.mp4"), Path.Combine(projectDir, project.FilePathMap[Media.Clip1]));
            // The project goes on with the copies, as full paths.
            Assert.Equal(Path.Combine(sources, "clip1.mp4"), project.VideoList[0].FilePath);
            // The clashing clip's copy name is not asserted; its bytes must equal Clip2's, which
            // proves it was not overwritten by clip1.mp4.
            Assert.Equal(File.ReadAllBytes(Media.Clip2), File.ReadAllBytes(project.VideoList[1].FilePath));

            // The saved file opens with the copies; so does the next Ctrl+S at the project's new place.
            string vsp = Path.Combine(projectDir, "copied.vsp");
            // The first pass opens the file SaveAsync wrote; the second saves again with plain
            // Save at the new location and opens that.
            foreach (bool saveAgain in new[] { false, true })
            {
                if (saveAgain) project.Save(vsp);
                Project loaded = Project.Load(vsp);
                Assert.Equal(Path.Combine(sources, "clip1.mp4"), loaded.VideoList[0].FilePath);
                Assert.Equal(project.VideoList[1].FilePath, loaded.VideoList[1].FilePath);
                Assert.Equal(Path.Combine(sources, "red.png"), loaded.Images.Single().FilePath);
                Assert.Equal(Path.Combine(sources, "blue.png"), loaded.CoverSettings.ImagePath);
            }
        }

        [Fact]
        public void ProjectGivenOnTheCommandLineOpensAtStart()
        {
            // NewConfig sets XDG_CONFIG_HOME in this process, and the started program inherits it,
            // so the recent list is written under config.
            string config = Ui.NewConfig();
            string vsp = Path.Combine(Media.NewDir("project"), "cli.vsp");
            NewProject(Path.GetDirectoryName(vsp)!).Save(vsp);

            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VideoSubtitleSynth.exe")}\" \"{vsp}\"") { UseShellExecute = false, RedirectStandardError = true };
            using (var app = Process.Start(psi)!)
            {
                try
                {
                    // OpenProject records the project in the recent list once it has opened it.
                    string recent = Path.Combine(config, "recent_projects.txt");
                    var end = DateTime.Now.AddSeconds(60);
                    // Polls every 200 ms for up to 60 s and stops early if the program exits.
                    while (!(File.Exists(recent) && File.ReadAllText(recent).Contains(vsp)) && DateTime.Now < end && !app.HasExited)
                        Thread.Sleep(200);
                    // Stderr is read only after the program has exited, where it explains the
                    // failure.
                    Assert.True(File.Exists(recent) && File.ReadAllText(recent).Contains(vsp), "the program did not open " + vsp + (app.HasExited ? ": " + app.StandardError.ReadToEnd() : ""));
                }
                finally
                {
                    // The program keeps running after opening the project, so it is killed here
                    // whether or not the test passed.
                    if (!app.HasExited) app.Kill();
                }
            }
        }

        private class SyncProgress : IProgress<CopyProgressReport>
        {
            private readonly List<CopyProgressReport> _reports;
            public SyncProgress(List<CopyProgressReport> reports) { _reports = reports; }
            public void Report(CopyProgressReport value) => _reports.Add(value);
        }
    }
}
