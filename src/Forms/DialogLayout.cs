using System;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace VideoSubtitleSynth.Forms
{
    /// <summary>
    /// 对话框的公共布局：带标签的输入行，以及固定边框、居中于父窗口、底部确定/取消按钮
    /// </summary>
    internal static class DialogLayout
    {
        public const int InputLeft = 130;

        /// <summary>
        /// Adds a label and its input on one row. The input takes the label as its AccessibleName.
        /// </summary>
        public static T AddRow<T>(Form form, string label, T input, int y, int width = 200) where T : Control
        {
            form.Controls.Add(new Label { Text = label, Location = new Point(15, y + 4), AutoSize = true });
            input.Location = new Point(InputLeft, y);
            input.Width = width;
            input.AccessibleName = label.TrimEnd(':');
            form.Controls.Add(input);
            return input;
        }

        public static ComboBox NewList(string[] items, int selectedIndex)
        {
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(items);
            combo.SelectedIndex = Math.Max(0, Math.Min(selectedIndex, items.Length - 1));
            return combo;
        }

        public static NumericUpDown NewNumber(decimal min, decimal max, double value, int decimals = 0)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = decimals > 0 ? 0.1m : 1m, Value = Math.Max(min, Math.Min(max, (decimal)value)) };
        }

        public static string[] InstalledFontNames()
        {
            using (var fonts = new InstalledFontCollection())
                return fonts.Families.Select(f => f.Name).OrderBy(n => n).ToArray();
        }

        /// <summary>
        /// A fixed dialog of this size, centred on its parent.
        /// </summary>
        public static void Frame(Form form, string title, int width, int height)
        {
            form.Text = title;
            form.ClientSize = new Size(width, height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.StartPosition = FormStartPosition.CenterParent;
            form.ShowInTaskbar = false;
        }

        /// <summary>
        /// Called after the rows. OK closes with DialogResult.OK only when accept returns true, so
        /// a dialog can refuse its values and stay open; Cancel closes with nothing written.
        /// </summary>
        public static void Setup(Form form, string title, int width, int height, Func<bool> accept)
        {
            Frame(form, title, width, height);

            var ok = new Button { Text = "确定", Location = new Point(width - 190, height - 42), Size = new Size(85, 30) };
            ok.Click += (s, e) => { if (accept()) form.DialogResult = DialogResult.OK; };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(width - 95, height - 42), Size = new Size(85, 30) };
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
        }
    }
}
