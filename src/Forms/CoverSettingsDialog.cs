/*
 * Edits a CoverSettings object: picture path, duration, fades, overlay text, text colour,
 * position, size and font. The picture box is read-only, so a path can only come from the browse
 * dialog or be emptied by the clear button. The text colour is kept in a local string that the
 * colour button's click handler and its swatch share. The OK handler writes that string back along
 * with every other row, while Cancel writes nothing.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VideoSubtitleSynth.Models;

namespace VideoSubtitleSynth.Forms
{
    /// <summary>
    /// 封面设置（F7）：图片、时长、淡入淡出与封面文字。清除图片即关闭封面。
    /// </summary>
    public class CoverSettingsDialog : Form
    {
        public CoverSettingsDialog(CoverSettings settings)
        {
            var txtImage = DialogLayout.AddRow(this, "封面图片:", new TextBox { Text = settings.ImagePath, ReadOnly = true }, 15, 200);
            var btnBrowse = new Button { Text = "浏览...", Location = new Point(DialogLayout.InputLeft + 205, 13), Size = new Size(65, 28), AccessibleName = "选择封面图片" };
            btnBrowse.Click += (s, e) =>
            {
                using (var dlg = new OpenFileDialog { Filter = "图片文件|*.jpg;*.png;*.jpeg;*.bmp", Title = "选择封面图片" })
                    if (dlg.ShowDialog(this) == DialogResult.OK) txtImage.Text = dlg.FileName;
            };
            var btnClear = new Button { Text = "清除", Location = new Point(DialogLayout.InputLeft + 275, 13), Size = new Size(55, 28), AccessibleName = "清除封面图片" };
            // An empty path makes CoverSettings.IsValid false, so clearing the picture turns the
            // cover off.
            btnClear.Click += (s, e) => txtImage.Text = "";
            Controls.Add(btnBrowse);
            Controls.Add(btnClear);

            var numDuration = DialogLayout.AddRow(this, "封面时长(秒):", DialogLayout.NewNumber(0.1m, 600, settings.Duration, 1), 50, 80);
            var chkFadeIn = DialogLayout.AddRow(this, "淡入:", new CheckBox { Text = "淡入", Checked = settings.FadeIn }, 85);
            var chkFadeOut = DialogLayout.AddRow(this, "淡出:", new CheckBox { Text = "淡出", Checked = settings.FadeOut }, 115);
            var numFade = DialogLayout.AddRow(this, "淡变时长(秒):", DialogLayout.NewNumber(0.1m, 60, settings.FadeDuration, 1), 145, 80);
            var txtText = DialogLayout.AddRow(this, "封面文字:", new TextBox { Text = settings.TextOverlay }, 180, 330);

            // The colour is kept as #RRGGBB text because that is the form the settings store, and
            // ColorTranslator.FromHtml parses it only for display.
            string textColor = settings.TextColor;
            var btnColor = DialogLayout.AddRow(this, "文字颜色:", new Button { Height = 28 }, 215, 120);
            // Shows the hex text on the button and paints the button in that colour.
            Action showColor = () => { btnColor.Text = textColor; btnColor.BackColor = ColorTranslator.FromHtml(textColor); };
            btnColor.Click += (s, e) =>
            {
                using (var dlg = new ColorDialog { Color = ColorTranslator.FromHtml(textColor), FullOpen = true })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        // Reformats the chosen colour as upper-case #RRGGBB and drops alpha; for
                        // example, R=255, G=128, B=0 gives #FF8000.
                        textColor = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
                        showColor();
                    }
                }
            };
            // Called once so the button shows the stored colour before any click.
            showColor();

            var cmbPosition = DialogLayout.AddRow(this, "文字位置:", DialogLayout.NewList(new[] { "顶部", "中部", "底部" }, (int)settings.TextPosition), 250, 120);
            var numFontSize = DialogLayout.AddRow(this, "文字字号:", DialogLayout.NewNumber(8, 300, settings.TextFontSize), 285, 80);
            // (默认) sits at index 0 as the slot for an empty family name. Array.IndexOf gives -1
            // for an empty or uninstalled name, and NewList clamps that to 0, which selects (默认).
            string[] fonts = new[] { "(默认)" }.Concat(DialogLayout.InstalledFontNames()).ToArray();
            var cmbFont = DialogLayout.AddRow(this, "文字字体:", DialogLayout.NewList(fonts, Array.IndexOf(fonts, settings.TextFontFamily)), 320);

            DialogLayout.Setup(this, "封面设置", 480, 410, () =>
            {
                settings.ImagePath = txtImage.Text;
                settings.Duration = (double)numDuration.Value;
                settings.FadeIn = chkFadeIn.Checked;
                settings.FadeOut = chkFadeOut.Checked;
                settings.FadeDuration = (double)numFade.Value;
                settings.TextOverlay = txtText.Text;
                settings.TextColor = textColor;
                settings.TextPosition = (TextPosition)cmbPosition.SelectedIndex;
                // The spinner has no decimals, so the cast loses nothing.
                settings.TextFontSize = (int)numFontSize.Value;
                // Index 0 is stored as an empty family, the default marker; any other choice
                // stores the font's name.
                settings.TextFontFamily = cmbFont.SelectedIndex == 0 ? "" : cmbFont.Text;
                return true;
            });
        }
    }
}
