/*
 * Drives the project settings, cover, advanced, help and picture-time dialogs from the main window
 * and checks what each leaves behind once it closes. Every test names the dialog by its title and
 * sets out the actions to take inside it before sending the key or call that opens it. Only after
 * that does it assert on the window's controls, its settings objects or the settings read back
 * from disk.
 */
using System.Windows.Forms;
using VideoSubtitleSynth.Forms;
using VideoSubtitleSynth.Models;
using Xunit;

namespace VideoSubtitleSynth.Tests
{
    /// <summary>The dialogs opened from the main window's keys: OK writes back, Cancel leaves all.</summary>
    public class DialogTests
    {
        [Fact]
        public void ProjectSettingsChangeTheWindowOnOkAndNothingOnCancel()
        {
            // The Cancel pass runs first so that the colour check below sees the untouched
            // default, 白色 (默认), before any OK could have changed it.
            Ui.WithMainWindow(form =>
            {
                var textColor = Ui.Get<ComboBox>(form, "cmbTextColor");
                // Index 5 of 文字颜色 is the entry that the OK pass later expects the main window's
                // own colour box to show as 黄色.
                Ui.WhenOpen("项目设置", d =>
                {
                    Ui.Find<ComboBox>(d, "文字颜色").SelectedIndex = 5;
                    Ui.Find<Button>(d, "取消").PerformClick();
                });
                Assert.True(Ui.Key(form, Keys.Alt | Keys.P));
                Assert.Equal("白色 (默认)", textColor.Text);

                Ui.WhenOpen("项目设置", d =>
                {
                    Ui.Find<ComboBox>(d, "文字颜色").SelectedIndex = 5;
                    Ui.Find<NumericUpDown>(d, "垂直位置(%)").Value = 30;
                    Ui.Find<CheckBox>(d, "粗体").Checked = true;
                    Ui.Ok(d);
                });
                Assert.True(Ui.Key(form, Keys.Alt | Keys.P));
                Assert.Equal("黄色", textColor.Text);
                Assert.Equal(30, Ui.Get<TrackBar>(form, "tbVerticalMargin").Value);
                // Bold is checked through a fresh AppSettings.Load(), so OK has to write the
                // settings to disk and not only update the window.
                Assert.True(AppSettings.Load().IsBold);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void CoverIsSetAndClearingThePictureTurnsItOff()
        {
            Ui.WithMainWindow(form =>
            {
                Ui.WhenOpen("封面设置", d =>
                {
                    Ui.Find<TextBox>(d, "封面图片").Text = Media.Red;
                    // The 1.5m typed into the NumericUpDown must arrive as the double 1.5 in
                    // CoverSettings.Duration.
                    Ui.Find<NumericUpDown>(d, "封面时长(秒)").Value = 1.5m;
                    Ui.Find<CheckBox>(d, "淡出").Checked = false;
                    Ui.Find<TextBox>(d, "封面文字").Text = "封面标题";
                    // Index 0 of 文字位置 is expected to map to TextPosition.Top.
                    Ui.Find<ComboBox>(d, "文字位置").SelectedIndex = 0;
                    Ui.Ok(d);
                });
                Assert.True(Ui.Key(form, Keys.F7));
                var cover = Ui.Get<CoverSettings>(form, "_coverSettings");
                Assert.True(cover.IsValid);
                Assert.Equal(1.5, cover.Duration);
                Assert.False(cover.FadeOut);
                Assert.Equal("封面标题", cover.TextOverlay);
                Assert.Equal(TextPosition.Top, cover.TextPosition);

                Ui.WhenOpen("封面设置", d =>
                {
                    Ui.Find<Button>(d, "清除封面图片").PerformClick();
                    Ui.Ok(d);
                });
                Assert.True(Ui.Key(form, Keys.F7));
                // The CoverSettings read after the first dialog is checked again here, so clearing
                // the picture must change that same object and leave IsValid false.
                Assert.False(cover.IsValid);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void AdvancedSettingsChooseEffectAndTransition()
        {
            Ui.WithMainWindow(form =>
            {
                Ui.WhenOpen("高级设置", d =>
                {
                    // Indices 3 and 2 are expected to map to PresetEffect.BlackWhite and
                    // TransitionType.SlideLeft; only 片头 is ticked, so the outro transition must
                    // stay off.
                    Ui.Find<ComboBox>(d, "调色效果").SelectedIndex = 3;
                    Ui.Find<ComboBox>(d, "转场类型").SelectedIndex = 2;
                    Ui.Find<NumericUpDown>(d, "转场时长(秒)").Value = 0.5m;
                    Ui.Find<CheckBox>(d, "片头").Checked = true;
                    Ui.Ok(d);
                });
                Assert.True(Ui.Key(form, Keys.F8));
                var advanced = Ui.Get<AdvancedSettings>(form, "_advancedSettings");
                Assert.Equal(PresetEffect.BlackWhite, advanced.PresetEffect);
                Assert.Equal(TransitionType.SlideLeft, advanced.TransitionType);
                Assert.Equal(0.5, advanced.TransitionDuration);
                Assert.True(advanced.EnableIntroTransition);
                Assert.False(advanced.EnableOutroTransition);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void HelpListsTheWindowsShortcuts()
        {
            Ui.WithMainWindow(form =>
            {
                string text = "";
                Ui.WhenOpen("帮助 - 快捷键", d =>
                {
                    text = Ui.Find<TextBox>(d, "快捷键列表").Text;
                    Ui.Find<Button>(d, "关闭").PerformClick();
                });
                Assert.True(Ui.Key(form, Keys.F1));
                // "Ctrl+Alt+" is matched as a prefix, so any Ctrl+Alt shortcut in the list
                // satisfies it.
                foreach (string key in new[] { "F2", "F5", "F7", "F8", "Alt+P", "Ctrl+Shift+S", "Ctrl+Alt+" })
                    Assert.Contains(key, text);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void ImageTimeEditorRefusesBadTimesAndStaysOpen()
        {
            Ui.WithMainWindow(form =>
            {
                int refusals = 0;
                bool stayedOpen = true;
                // The editor starts with 0 and 3 seconds; the third value, 6 seconds, is the bound
                // that the 6.5-second end goes past and that the final end of 6 meets.
                using (var editor = new ImageTimeEditor(TimeSpan.Zero, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(6)))
                {
                    Ui.WhenOpen("编辑图片显示时间", d =>
                    {
                        var start = Ui.Find<NumericUpDown>(d, "开始时间(秒)");
                        var end = Ui.Find<NumericUpDown>(d, "结束时间(秒)");
                        // A start not before the end, then an end past the media.
                        foreach (var (s, e) in new[] { (3m, 3m), (1m, 6.5m) })
                        {
                            start.Value = s;
                            end.Value = e;
                            // Each refused OK must raise one 时间无效 box, which is counted and closed
                            // with OK so the editor can go on; two bad pairs give a count of 2.
                            Ui.WhenOpen("时间无效", m => { refusals++; m.DialogResult = DialogResult.OK; });
                            Ui.Ok(d);
                            // After a refusal the editor must still be visible with
                            // DialogResult.None; because of &=, a single failed round leaves
                            // stayedOpen false.
                            stayedOpen &= d.Visible && d.DialogResult == DialogResult.None;
                        }
                        // Start is still 1 from the second pair, so an end of 6 is after the start
                        // and within the bound; this OK is accepted and gives the asserted 1 and 6
                        // seconds.
                        end.Value = 6;
                        Ui.Ok(d);
                    });
                    Assert.Equal(DialogResult.OK, editor.ShowDialog(form));
                    Assert.Equal(2, refusals);
                    Assert.True(stayedOpen);
                    Assert.Equal(TimeSpan.FromSeconds(1), editor.SelectedStartTime);
                    Assert.Equal(TimeSpan.FromSeconds(6), editor.SelectedEndTime);
                }
                return Task.CompletedTask;
            });
        }
    }
}
