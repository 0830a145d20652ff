/*
 * Holds one subtitle cue: its number, time span, text and optional bold and color overrides.
 */
using System;

namespace VideoSubtitleSynth.Models
{
    public class SrtItem
    {
        public int Index { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public string Text { get; set; } = string.Empty;

        // 局部样式覆盖（null 表示继承全局）
        public bool? IsBoldOverride { get; set; }     // null=继承全局
        public string? ColorHexOverride { get; set; }  // null=继承全局, 格式如 "#FFFFFF"

        /// <summary>
        /// Prints SRT-style times, for example 62.5 s as 00:01:02,500.
        /// </summary>
        public string FormattedTime => $"{StartTime:hh\\:mm\\:ss\\,fff} --> {EndTime:hh\\:mm\\:ss\\,fff}";
    }
}
