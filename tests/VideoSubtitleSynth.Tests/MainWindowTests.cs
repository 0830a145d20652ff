/*
 * Exercises the main window's jobs by calling its handlers and private methods by name, sending
 * its shortcut keys, and reading its private fields and controls. The tests load media, pictures
 * or SRT files as they need, act, then assert on lists such as _videoList, subtitles and images,
 * on the list views, on the status label or on the saved AppSettings. Several capture a list or
 * cue object before acting and check it afterwards, which relies on the window changing that
 * object in place. Dialogs and message boxes are given their answers by title before the action
 * that opens them.
 */
using System.Windows.Forms;
using LibVLCSharp.Shared;
using VideoSubtitleSynth.Models;
using Xunit;

namespace VideoSubtitleSynth.Tests
{
    /// <summary>The main window's jobs, driven through its own handlers and keys.</summary>
    public class MainWindowTests
    {
        private static string Status(Form1 form) => Ui.Get<ToolStripStatusLabel>(form, "lblStatus").Text;

        [Fact]
        public void FirstStartOffersANewProject()
        {
            string flag = "";
            Ui.WithMainWindow(form =>
            {
                // The first-run flag file must exist once the window is up, under the
                // VideoSubtitleSynth folder of XDG_CONFIG_HOME.
                Assert.True(File.Exists(flag));
                Assert.Equal("视频字幕合成助手 - 未命名工程", form.Text);
                // A MediaPlayer must exist right after start, before any media is loaded.
                Assert.NotNull(Ui.Get<MediaPlayer>(form, "_mediaPlayer"));
                return Task.CompletedTask;
            }, firstRun: true, beforeStart: () =>
            {
                // flag is filled in here and read later inside the window callback.
                flag = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "VideoSubtitleSynth", "first_run.txt");
                Ui.Answer("首次使用提示", DialogResult.Yes);
            });
        }

        [Fact]
        public void ProjectIsSavedWithCtrlSClearedWithCtrlNAndOpenedWithCtrlO()
        {
            string vsp = Path.Combine(Media.NewDir("keys"), "keys.vsp");
            Ui.WithMainWindow(async form =>
            {
                Ui.Call(form, "LoadMedia", Media.Clip1);
                await Ui.LoadSrt(form, Media.Srt);
                // videos is read once here and checked after Ctrl+N, so New must clear this same
                // list instance.
                var videos = Ui.Get<List<VideoItem>>(form, "_videoList");

                Ui.FileDialog("保存工程文件", vsp);
                Ui.Answer("保存选项", DialogResult.No);
                Assert.True(Ui.Key(form, Keys.Control | Keys.S));
                // Saving is confirmed both by the file and by the title ending with the project's
                // file name.
                await Ui.Until(() => File.Exists(vsp) && form.Text.EndsWith("keys.vsp"));
                await Task.Delay(500);

                Ui.Answer("提示", DialogResult.No);
                Assert.True(Ui.Key(form, Keys.Control | Keys.N));
                Assert.Empty(videos);
                await Task.Delay(500);

                Ui.FileDialog("打开工程文件", vsp, "Open");
                Ui.Answer("提示", DialogResult.No);
                Assert.True(Ui.Key(form, Keys.Control | Keys.O));
                // The list is read again after opening; it must hold the one clip, and subtitles
                // the two cues of subs.srt.
                await Ui.Until(() => Ui.Get<List<VideoItem>>(form, "_videoList").Count == 1);
                Assert.Equal(2, Ui.Get<List<SrtItem>>(form, "subtitles").Count);
            });
        }

        [Fact]
        public void OpenedProjectsAreListedAndExitAsksFirst()
        {
            string vsp = Path.Combine(Media.NewDir("recent"), "recent.vsp");
            // An empty project is saved first so there is a file to open.
            new Project().Save(vsp);
            Ui.WithMainWindow(form =>
            {
                Ui.Call(form, "OpenProject", vsp);
                Ui.Call(form, "OpenProject", vsp);
                var fileMenu = Ui.Get<ToolStripMenuItem>(form, "_fileMenu");
                // Opening the same path twice must leave exactly one recent entry tagged with that
                // path.
                Assert.Single(fileMenu.DropDownItems.Cast<ToolStripItem>(), i => (i.Tag as string) == vsp);

                Ui.Answer("提示", DialogResult.Cancel);
                // Cancelling the exit prompt must keep the window open.
                Ui.Call(form, "Exit_Click", null, EventArgs.Empty);
                Assert.True(form.Visible);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void MediaIsAddedProbedSwitchedAndRemoved()
        {
            Ui.WithMainWindow(form =>
            {
                Ui.Call(form, "LoadMedia", Media.Clip1);
                Ui.Call(form, "LoadMedia", Media.Clip2);
                var videos = Ui.Get<List<VideoItem>>(form, "_videoList");
                // Probed durations: Clip1 about 4 seconds, Clip2 about 3.
                Assert.InRange(videos[0].Duration.TotalSeconds, 3.9, 4.1);
                Assert.InRange(videos[1].Duration.TotalSeconds, 2.9, 3.1);

                // Clip2 was added last, and Ctrl+Alt+Left moves back to Clip1, which then becomes
                // _lastAddedMediaPath.
                Assert.True(Ui.Key(form, Keys.Control | Keys.Alt | Keys.Left));
                Assert.Equal(Media.Clip1, Ui.Get<string>(form, "_lastAddedMediaPath"));

                Ui.Answer("确认移除", DialogResult.Yes);
                // Delete removes the current clip, Clip1, once the removal is confirmed, leaving
                // only Clip2.
                Assert.True(Ui.Key(form, Keys.Delete));
                Assert.Equal(Media.Clip2, videos.Single().FilePath);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void SrtFilesAreAddedSwitchedAndRemoved()
        {
            string second = Path.Combine(Media.NewDir("srt"), "second.srt");
            File.WriteAllText(second, "1\n00:00:01,000 --> 00:00:02,000\nB\n");
            Ui.WithMainWindow(async form =>
            {
                await Ui.LoadSrt(form, Media.Srt);
                await Ui.LoadSrt(form, second);
                // Files are keyed by file name, and the last one loaded becomes current.
                Assert.Equal("second.srt", Ui.Get<string>(form, "_currentSrtKey"));

                // Ctrl+Alt+Up moves to the earlier file, subs.srt, and the list view then shows
                // its two cues.
                Assert.True(Ui.Key(form, Keys.Control | Keys.Alt | Keys.Up));
                Assert.Equal("subs.srt", Ui.Get<string>(form, "_currentSrtKey"));
                Assert.Equal(2, Ui.Get<ListView>(form, "lvSubtitles").Items.Count);

                Ui.Answer("确认移除", DialogResult.Yes);
                // Deleting the current file switches to the remaining one, whose only cue "B"
                // shows in column 1.
                Assert.True(Ui.Key(form, Keys.Delete));
                Assert.Equal("second.srt", Ui.Get<string>(form, "_currentSrtKey"));
                Assert.Equal("B", Ui.Get<ListView>(form, "lvSubtitles").Items[0].SubItems[1].Text);
            });
        }

        [Fact]
        public void PicturesSpreadOverTheAudioAndTheirTimeIsEdited()
        {
            Ui.WithMainWindow(form =>
            {
                Ui.Call(form, "LoadMedia", Media.Audio);
                // Two pictures over 6.0 seconds of audio get equal shares, ending at 3 and 6
                // seconds.
                Ui.Call(form, "LoadImages", new[] { Media.Red, Media.Blue }, 6.0);
                var images = Ui.Get<List<ImageItem>>(form, "images");
                Assert.Equal(TimeSpan.FromSeconds(3), images[0].EndTime);
                Assert.Equal(TimeSpan.FromSeconds(6), images[1].EndTime);

                Ui.WhenOpen("编辑图片显示时间", d =>
                {
                    // Only the first picture's end is edited, from 3 to 2.5 seconds; column 3 of
                    // its row then shows 00:00:02.500.
                    Ui.Find<NumericUpDown>(d, "结束时间(秒)").Value = 2.5m;
                    Ui.Ok(d);
                });
                // Here Ctrl+E opens the picture time editor; in CueStyleOverrideIsSetKeptAndReset,
                // with a cue selected, the same key opens 字幕属性.
                Assert.True(Ui.Key(form, Keys.Control | Keys.E));
                Assert.Equal(TimeSpan.FromSeconds(2.5), images[0].EndTime);
                Assert.Equal("00:00:02.500", Ui.Get<ListView>(form, "lvImages").Items[0].SubItems[3].Text);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void SelectingACueSeeksAutoPlayPlaysItAndSpacePauses()
        {
            Ui.WithMainWindow(async form =>
            {
                Ui.Call(form, "LoadMedia", Media.Clip1);
                await Ui.LoadSrt(form, Media.Srt);
                var player = Ui.Get<MediaPlayer>(form, "_mediaPlayer");
                var list = Ui.Get<ListView>(form, "lvSubtitles");

                list.Items[1].Selected = true;
                // Selecting a cue shows its number and text in the status, and the player must
                // stay stopped while auto-play is off.
                await Ui.Until(() => Status(form).StartsWith("2 - Second line"));
                Assert.False(player.IsPlaying);

                // Ctrl+P turns auto-play on, as the status label shows.
                Assert.True(Ui.Key(form, Keys.Control | Keys.P));
                Assert.Equal("自动播放: [ON]", Ui.Get<ToolStripStatusLabel>(form, "lblAutoPlayStatus").Text);
                // The selection is moved by hand so that a new selection happens with auto-play
                // on, and that must start playback.
                list.Items[1].Selected = false;
                list.Items[0].Selected = true;
                await Ui.Until(() => player.IsPlaying, 10);

                // TogglePreview called while playing must stop the player.
                Ui.Call(form, "TogglePreview", TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(2));
                await Ui.Until(() => !player.IsPlaying, 10);
            });
        }

        [Fact]
        public void F2EditsTheCueTextInItsOwnColumnAndAuditionsIt()
        {
            Ui.WithMainWindow(async form =>
            {
                Ui.Call(form, "LoadMedia", Media.Clip1);
                await Ui.LoadSrt(form, Media.Srt);
                var list = Ui.Get<ListView>(form, "lvSubtitles");
                list.Items[0].Selected = true;

                // The edit dialog's title carries the 1-based number of the selected cue.
                Ui.WhenOpen("编辑第 1 条字幕", d =>
                {
                    // 試聽 is clicked before the text changes; it must leave _previewCts set, which
                    // is checked after the dialog closes.
                    Ui.Find<Button>(d, "试听(&P)").PerformClick();
                    // The two lines are stored joined with "\n", and the list view must show that
                    // text in column 1 and the cue's FormattedTime in column 2.
                    Ui.Find<TextBox>(d, "字幕内容").Lines = new[] { "新的字幕", "第二行" };
                    Ui.Ok(d);
                });
                Assert.True(Ui.Key(form, Keys.F2));

                SrtItem cue = Ui.Get<List<SrtItem>>(form, "subtitles")[0];
                Assert.Equal("新的字幕\n第二行", cue.Text);
                Assert.Equal(cue.Text, list.Items[0].SubItems[1].Text);
                Assert.Equal(cue.FormattedTime, list.Items[0].SubItems[2].Text);
                Assert.NotNull(Ui.Get<CancellationTokenSource?>(form, "_previewCts"));
            });
        }

        [Fact]
        public void CueStyleOverrideIsSetKeptAndReset()
        {
            Ui.WithMainWindow(async form =>
            {
                await Ui.LoadSrt(form, Media.Srt);
                SrtItem cue = Ui.Get<List<SrtItem>>(form, "subtitles")[0];
                // The colour override is set directly on the cue so the test can check that
                // editing bold keeps it.
                cue.ColorHexOverride = "#FF0000";
                Ui.Get<ListView>(form, "lvSubtitles").Items[0].Selected = true;

                Ui.WhenOpen("字幕属性", d =>
                {
                    // Index 1 of the 粗体 list must give IsBoldOverride true.
                    Ui.Find<ComboBox>(d, "粗体").SelectedIndex = 1;
                    Ui.Ok(d);
                });
                Assert.True(Ui.Key(form, Keys.Control | Keys.E));
                Assert.True(cue.IsBoldOverride);
                Assert.Equal("#FF0000", cue.ColorHexOverride);

                // Reset clears both overrides to null, which SaveSubtitlesToTemp treats as keeping
                // the global style.
                Ui.Call(form, "TsmiSubReset_Click", null, EventArgs.Empty);
                Assert.Null(cue.IsBoldOverride);
                Assert.Null(cue.ColorHexOverride);
            });
        }

        [Fact]
        public void CueTimesAreCopied()
        {
            Ui.WithMainWindow(async form =>
            {
                await Ui.LoadSrt(form, Media.Srt);
                Ui.Get<ListView>(form, "lvSubtitles").Items[1].Selected = true;
                // With false, CopySubtitleTime on the second cue must put 00:00:03.800 on the
                // clipboard.
                Ui.Call(form, "CopySubtitleTime", false);
                Assert.Equal("00:00:03.800", Clipboard.GetText());
            });
        }

        [Fact]
        public void StyleChosenInTheWindowIsKeptForTheNextRun()
        {
            Ui.WithMainWindow(form =>
            {
                // Choosing a preset must save at once; this preset gives border style 3 and a
                // vertical position of 5 percent.
                Ui.Get<ComboBox>(form, "cmbPreset").SelectedIndex = 4; // YouTube (CC黑框)
                AppSettings saved = AppSettings.Load();
                Assert.Equal(3, saved.BorderStyle);
                Assert.Equal(5, saved.VerticalPosPercent);

                // A second Form1 reads the saved settings; border style 3 shows as index 1 in
                // cmbBorderStyle.
                using (var next = new Form1())
                {
                    Assert.Equal(1, Ui.Get<ComboBox>(next, "cmbBorderStyle").SelectedIndex);
                    Assert.Equal(5, Ui.Get<TrackBar>(next, "tbVerticalMargin").Value);
                }
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void AltDigitsSwitchTheListTabs()
        {
            Ui.WithMainWindow(form =>
            {
                var tabs = Ui.Get<TabControl>(form, "tabControlTables");
                // The keys are sent out of order, 3 then 1 then 2, so each one has to change the
                // selected tab.
                foreach (var (key, index) in new[] { (Keys.D3, 2), (Keys.D1, 0), (Keys.D2, 1) })
                {
                    Assert.True(Ui.Key(form, Keys.Alt | key));
                    Assert.Equal(index, tabs.SelectedIndex);
                }
                return Task.CompletedTask;
            });
        }
    }
}
