/*
 * Edits two nullable overrides for one subtitle line, bold and text colour, where null means the
 * global style applies. The starting values are copied into the public properties, so Cancel hands
 * back exactly what came in. OK replaces them from the combo and from a local colour that the
 * colour and inherit buttons share.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VideoSubtitleSynth.Forms
{
    /// <summary>
    /// 单条字幕的粗体与颜色覆盖；null 表示继承全局样式
    /// </summary>
    public class SubtitleAttributeForm : Form
    {
        public bool? IsBold { get; private set; }
        public string? SelectedColorHex { get; private set; }

        public SubtitleAttributeForm(string text, bool? isBold, string? colorHex)
        {
            IsBold = isBold;
            SelectedColorHex = colorHex;
            string? chosenColor = colorHex;

            // Line breaks are flattened to spaces so the whole text fits the single-line box.
            DialogLayout.AddRow(this, "字幕内容:", new TextBox { Text = text.Replace("\n", " "), ReadOnly = true }, 15, 320);
            // 0 = 继承全局 (null), 1 = 粗体 (true), 2 = 常规 (false)
            var cmbBold = DialogLayout.AddRow(this, "粗体:", DialogLayout.NewList(new[] { "继承全局", "粗体", "常规" }, isBold == null ? 0 : (isBold.Value ? 1 : 2)), 50, 120);

            var btnColor = DialogLayout.AddRow(this, "文字颜色:", new Button { Height = 28 }, 85, 120);
            var btnInherit = new Button { Text = "继承全局颜色", Location = new Point(DialogLayout.InputLeft + 130, 85), Size = new Size(110, 28) };
            Action showColor = () =>
            {
                btnColor.Text = chosenColor ?? "继承全局";
                // With no override, the button takes the system control colour and looks like an
                // ordinary button.
                btnColor.BackColor = chosenColor == null ? SystemColors.Control : ColorTranslator.FromHtml(chosenColor);
            };
            btnColor.Click += (s, e) =>
            {
                using (var dlg = new ColorDialog { FullOpen = true })
                {
                    // Only a set colour is preloaded; with none, the colour dialog opens on its
                    // own default.
                    if (chosenColor != null) dlg.Color = ColorTranslator.FromHtml(chosenColor);
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        chosenColor = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
                        showColor();
                    }
                }
            };
            // Clearing to null restores inheritance of the global colour.
            btnInherit.Click += (s, e) => { chosenColor = null; showColor(); };
            Controls.Add(btnInherit);
            showColor();

            DialogLayout.Setup(this, "字幕属性", 480, 175, () =>
            {
                // Index 0 gives null, 1 gives true and 2 gives false.
                IsBold = cmbBold.SelectedIndex == 0 ? (bool?)null : cmbBold.SelectedIndex == 1;
                SelectedColorHex = chosenColor;
                return true;
            });
        }
    }
}
