/*
 * Exports and previews real media through the main window's own handlers and checks the results
 * with durations and stream lists read by ffprobe. Export starts the export handler with a chosen
 * output path, waits until the status shows success or failure and 取消 is disabled again, then
 * requires success. The duration ranges rest on the clips: about 4 and 3 seconds joined give about
 * 7, and a transition brings that to about 6. The preview tests look at the ffplay process the
 * window keeps, then stop it or check that none is kept.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using VideoSubtitleSynth.Models;
using Xunit;

namespace VideoSubtitleSynth.Tests
{
    /// <summary>Jobs 17 and 18: live preview with ffplay and export with ffmpeg, from the window's buttons.</summary>
    public class ExportTests
    {
        private static string Status(Form1 form) => Ui.Get<ToolStripStatusLabel>(form, "lblStatus").Text;

        /// <summary>Clicks 开始合成, answers the save dialog with a new file and waits for the result.</summary>
        private static async Task<string> Export(Form1 form, string name)
        {
            string output = Path.Combine(Media.NewDir("export"), name);
            Ui.FileDialog("Save As", output);
            Ui.Answer("成功", DialogResult.No);
            Ui.Call(form, "BtnExport_Click", null, EventArgs.Empty);
            // The result shows before the 成功 box; the export is over once 取消 is off again.
            await Ui.Until(() => (Status(form) == "合成成功！" || Status(form) == "合成失败") && !Ui.Get<Button>(form, "btnCancel").Enabled, 240);
            await Task.Delay(500); // Mono unwinds the closed message box's loop before the next dialog can be modal

            Assert.Equal("合成成功！", Status(form));
            return output;
        }

        /// <summary>
        /// Prints one line per stream as codec_type,duration; callers search it for "audio" or
        /// split the video line at the comma.
        /// </summary>
        private static string Streams(string file) =>
            Media.Run("ffprobe", $"-v error -show_entries stream=codec_type,duration -of csv=p=0 \"{file}\"", stdout: true);

        [Fact]
        public void VideoModeJoinsTheClipsWithSubtitlesAndWithATransition()
        {
            // On a system whose decimal separator is a comma, as in German.
            var culture = CultureInfo.CurrentCulture;
            // The culture is switched in beforeStart, so the app runs under de-DE from the start
            // and numbers it formats with the current culture use a comma as the decimal
            // separator.
            Ui.WithMainWindow(async form =>
            {
                try
                {
                    Ui.Call(form, "LoadMedia", Media.Clip1);
                    Ui.Call(form, "LoadMedia", Media.Clip2);
                    await Ui.LoadSrt(form, Media.Srt);

                    string joined = await Export(form, "joined.mp4");
                    // Clips of about 4 and 3 seconds joined end to end give about 7 seconds, and
                    // the audio stream must survive the join.
                    Assert.InRange(Media.Duration(joined), 6.9, 7.2);
                    Assert.Contains("audio", Streams(joined));

                    var advanced = Ui.Get<AdvancedSettings>(form, "_advancedSettings");
                    // The same window is exported again with a dissolve between clips; the
                    // expected 6 seconds means the clips now overlap by about 1 second.
                    advanced.TransitionType = TransitionType.Dissolve;
                    advanced.EnableOutroTransition = true;
                    string crossed = await Export(form, "crossed.mp4");
                    Assert.InRange(Media.Duration(crossed), 5.9, 6.2);
                }
                finally
                {
                    // Both the default for new threads and this thread's culture are put back,
                    // since beforeStart set both.
                    CultureInfo.DefaultThreadCurrentCulture = null;
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            }, beforeStart: () => CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE"));
        }

        [Fact]
        public void AudioModeShowsThePicturesForTheWholeAudioWithACoverInFront()
        {
            Ui.WithMainWindow(async form =>
            {
                Ui.Call(form, "LoadMedia", Media.Audio);
                Ui.Call(form, "LoadImages", new[] { Media.Red, Media.Blue }, 6.0);
                await Ui.LoadSrt(form, Media.Srt);

                string pictures = await Export(form, "pictures.mp4");
                Assert.InRange(Media.Duration(pictures), 5.9, 6.2);
                // The video stream's own duration is checked as well as the file's, so the
                // pictures must last the whole audio; ffprobe prints a dot as decimal separator,
                // hence InvariantCulture.
                double video = double.Parse(Streams(pictures).Split('\n').First(l => l.StartsWith("video")).Split(',')[1], System.Globalization.CultureInfo.InvariantCulture);
                Assert.InRange(video, 5.9, 6.2);

                var cover = Ui.Get<CoverSettings>(form, "_coverSettings");
                cover.ImagePath = Media.Blue;
                cover.Duration = 1;
                cover.TextOverlay = "封面";
                // A 1-second cover in front of the pictures lengthens the result from about 6 to
                // about 7 seconds.
                string covered = await Export(form, "covered.mp4");
                Assert.InRange(Media.Duration(covered), 6.9, 7.2);
            });
        }

        [Fact]
        public void CancelStopsTheExport()
        {
            Ui.WithMainWindow(async form =>
            {
                Ui.Call(form, "LoadMedia", Media.Clip1);
                string output = Path.Combine(Media.NewDir("export"), "cancelled.mp4");
                Ui.FileDialog("Save As", output);
                Ui.Call(form, "BtnExport_Click", null, EventArgs.Empty);
                // Cancel is pressed only once 取消 is enabled, that is, once the export is running.
                await Ui.Until(() => Ui.Get<Button>(form, "btnCancel").Enabled);
                Ui.Get<Button>(form, "btnCancel").PerformClick();
                await Ui.Until(() => Status(form) == "操作已取消", 60);
                // A cancelled export must leave no file at the chosen path.
                Assert.False(File.Exists(output));
            });
        }

        [Fact]
        public void LivePreviewPlaysTheClipsWithSubtitlesInFfplay()
        {
            Ui.WithMainWindow(async form =>
            {
                Ui.Call(form, "LoadMedia", Media.Clip1);
                await Ui.LoadSrt(form, Media.Srt);
                Assert.True(Ui.Key(form, Keys.F5));
                var ffplay = Ui.Get<Process>(form, "_previewProcess");
                // The arguments must use the subtitles filter with its named filename= option.
                Assert.Contains("subtitles=filename=", ffplay.StartInfo.Arguments);
                await Task.Delay(1500);
                // ffplay exits early when it cannot build its filter graph, so still running after
                // 1.5 seconds is taken as the graph being accepted.
                Assert.False(ffplay.HasExited, "ffplay refused the filter graph");
                Ui.Call(form, "KillPreviewProcess");
            });
        }

        [Fact]
        public void AudioModePreviewThatCannotStartIsReportedAndForgotten()
        {
            // The audio preview runs a .bat file through cmd, which this machine has not.
            Ui.WithMainWindow(form =>
            {
                Ui.Call(form, "LoadMedia", Media.Audio);
                int reported = 0;
                // Two rounds show that a failed start leaves _previewProcess null each time, so
                // the second click tries again and reports again instead of holding on to a dead
                // process.
                for (int i = 0; i < 2; i++)
                {
                    Ui.WhenOpen("错误", m => { reported++; m.DialogResult = DialogResult.OK; });
                    Ui.Call(form, "BtnLivePreview_Click", null, EventArgs.Empty);
                    Assert.Null(Ui.Get<Process?>(form, "_previewProcess"));
                }
                Assert.Equal(2, reported);
                return Task.CompletedTask;
            });
        }
    }
}
