/*
 * Edits the shared AppSettings in place and saves them to disk when OK is pressed. Orientation is
 * stored as an English key chosen by index from Orientations, colours as the combo's display text,
 * and border style as 1 or 3. Each row therefore maps between the stored form and its list
 * position, once on open and again on OK. Cancel leaves both the object and the file unchanged.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VideoSubtitleSynth.Models;

namespace VideoSubtitleSynth.Forms
{
    /// <summary>
    /// 项目设置（Alt+P）：主窗口中的导出与字幕外观设置，以及默认输出文件夹。确定时写回并保存。
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// Kept in the same order as the orientation combo's display texts. An unknown stored value
        /// gives index -1, which NewList clamps to the first entry.
        /// </summary>
        private static readonly string[] Orientations = { "Landscape", "Portrait", "Original" };

        public SettingsForm(AppSettings settings)
        {
            var cmbOrientation = DialogLayout.AddRow(this, "画幅:", DialogLayout.NewList(new[] { "横屏 (16:9)", "竖屏 (9:16)", "原画质 (保持分辨率)" }, Array.IndexOf(Orientations, settings.Orientation)), 15);
            var numFontSize = DialogLayout.AddRow(this, "字号:", DialogLayout.NewNumber(8, 200, settings.FontSize), 50, 80);

            string[] fonts = DialogLayout.InstalledFontNames();
            // A stored font that is not installed is put first in the list, so it can still be
            // selected and kept.
            if (!fonts.Contains(settings.FontFamily)) fonts = new[] { settings.FontFamily }.Concat(fonts).ToArray();
            var cmbFont = DialogLayout.AddRow(this, "字体:", DialogLayout.NewList(fonts, Array.IndexOf(fonts, settings.FontFamily)), 85);

            string[] textColors = { "白色 (默认)", "黑色", "红色", "绿色", "蓝色", "黄色" };
            string[] bgColors = { "黑色 (默认)", "白色", "灰色", "红色", "绿色", "蓝色", "黄色", "透明" };
            // Matches on the first two characters, the colour name, so a stored "红色" selects 红色.
            // No match gives -1, which is clamped to the first entry, the default.
            var cmbTextColor = DialogLayout.AddRow(this, "文字颜色:", DialogLayout.NewList(textColors, Array.FindIndex(textColors, c => settings.TextColorName.StartsWith(c.Substring(0, 2)))), 120);
            var cmbBgColor = DialogLayout.AddRow(this, "背景颜色:", DialogLayout.NewList(bgColors, Array.FindIndex(bgColors, c => settings.BgColorName.StartsWith(c.Substring(0, 2)))), 155);
            // A stored 1 (outline) shows as index 0; any other value shows as the box entry.
            var cmbBorder = DialogLayout.AddRow(this, "边框样式:", DialogLayout.NewList(new[] { "描边模式 (Outline)", "背景框模式 (Box)" }, settings.BorderStyle == 1 ? 0 : 1), 190);
            var chkBold = DialogLayout.AddRow(this, "粗体:", new CheckBox { Text = "粗体", Checked = settings.IsBold }, 225);
            var numVertical = DialogLayout.AddRow(this, "垂直位置(%):", DialogLayout.NewNumber(0, 100, settings.VerticalPosPercent), 260, 80);
            var txtOutput = DialogLayout.AddRow(this, "默认输出文件夹:", new TextBox { Text = settings.DefaultOutputPath }, 295, 210);

            var btnBrowse = new Button { Text = "浏览...", Location = new Point(DialogLayout.InputLeft + 215, 293), Size = new Size(70, 28), AccessibleName = "浏览默认输出文件夹" };
            btnBrowse.Click += (s, e) =>
            {
                using (var dlg = new FolderBrowserDialog { SelectedPath = txtOutput.Text })
                    if (dlg.ShowDialog(this) == DialogResult.OK) txtOutput.Text = dlg.SelectedPath;
            };
            Controls.Add(btnBrowse);

            DialogLayout.Setup(this, "项目设置", 440, 385, () =>
            {
                settings.Orientation = Orientations[cmbOrientation.SelectedIndex];
                settings.FontSize = (int)numFontSize.Value;
                // Another font than the custom one leaves the custom font file, as in the main window.
                if (cmbFont.Text != settings.FontFamily) settings.CustomFontPath = "";
                settings.FontFamily = cmbFont.Text;
                settings.TextColorName = cmbTextColor.Text;
                settings.BgColorName = cmbBgColor.Text;
                // Maps back so that index 0 stores 1 and index 1 stores 3, the values
                // BuildSubtitleFilter passes on as BorderStyle.
                settings.BorderStyle = cmbBorder.SelectedIndex == 0 ? 1 : 3;
                settings.IsBold = chkBold.Checked;
                settings.VerticalPosPercent = (int)numVertical.Value;
                settings.DefaultOutputPath = txtOutput.Text;
                // DialogResult is set only after accept returns true, so if Save throws the dialog
                // is not closed with OK.
                settings.Save();
                return true;
            });
        }
    }
}
