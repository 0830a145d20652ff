/*
 * Lets the user choose new start and end seconds for one image and exposes them through
 * SelectedStartTime and SelectedEndTime. Both properties start as the given times, so a cancelled
 * dialog hands back the originals. OK replaces them only after validation passes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VideoSubtitleSynth.Forms
{
    /// <summary>
    /// 编辑图片的显示时间段；开始不早于结束、或结束超过媒体总时长时拒绝并保持打开
    /// </summary>
    public class ImageTimeEditor : Form
    {
        public TimeSpan SelectedStartTime { get; private set; }
        public TimeSpan SelectedEndTime { get; private set; }

        public ImageTimeEditor(TimeSpan start, TimeSpan end, TimeSpan max)
        {
            SelectedStartTime = start;
            SelectedEndTime = end;

            // Three decimals give millisecond steps. The 999999 bound only limits the spinner; the
            // real limit, max, is checked on OK.
            var numStart = DialogLayout.AddRow(this, "开始时间(秒):", DialogLayout.NewNumber(0, 999999, start.TotalSeconds, 3), 15, 120);
            var numEnd = DialogLayout.AddRow(this, "结束时间(秒):", DialogLayout.NewNumber(0, 999999, end.TotalSeconds, 3), 50, 120);
            Controls.Add(new Label { Text = $"媒体总时长: {max:hh\\:mm\\:ss\\.fff}", Location = new Point(15, 90), AutoSize = true });

            DialogLayout.Setup(this, "编辑图片显示时间", 330, 170, () =>
            {
                TimeSpan newStart = TimeSpan.FromSeconds((double)numStart.Value);
                TimeSpan newEnd = TimeSpan.FromSeconds((double)numEnd.Value);
                // The order check runs first, so start 5 and end 3 with max 2 reports the order
                // error, not the length one. An end exactly equal to max is allowed.
                string? error = newStart >= newEnd ? "开始时间必须早于结束时间。"
                    : newEnd > max ? $"结束时间不能超过媒体总时长 {max:hh\\:mm\\:ss\\.fff}。" : null;
                if (error != null)
                {
                    MessageBox.Show(this, error, "时间无效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                SelectedStartTime = newStart;
                SelectedEndTime = newEnd;
                return true;
            });
        }
    }
}
