/*
 * Edits one SrtItem's text in a multiline box and writes it straight back onto the item on OK. The
 * play button raises PlayAudioSegmentRequested with that item and leaves playback to the
 * subscriber.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VideoSubtitleSynth.Models;

namespace VideoSubtitleSynth.Forms
{
    /// <summary>
    /// 编辑一条字幕的文本（F2），可试听该条字幕的时间段
    /// </summary>
    public class SubtitleEditorForm : Form
    {
        public event EventHandler<SrtItem>? PlayAudioSegmentRequested;

        public SubtitleEditorForm(SrtItem item, int index)
        {
            DialogLayout.AddRow(this, "时间:", new Label { Text = item.FormattedTime }, 15, 300);
            // The text is split on \n into separate lines here and joined back with \n on OK, so
            // line breaks typed in the box are stored as \n.
            var txtContent = DialogLayout.AddRow(this, "字幕内容:", new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 110, Lines = item.Text.Split('\n') }, 45, 330);

            var btnPlay = new Button { Text = "试听(&P)", Location = new Point(DialogLayout.InputLeft, 165), Size = new Size(85, 30) };
            btnPlay.Click += (s, e) => PlayAudioSegmentRequested?.Invoke(this, item);
            Controls.Add(btnPlay);

            // index is zero-based, and the title shows it counting from 1.
            DialogLayout.Setup(this, $"编辑第 {index + 1} 条字幕", 480, 250, () =>
            {
                item.Text = string.Join("\n", txtContent.Lines);
                return true;
            });
        }
    }
}
