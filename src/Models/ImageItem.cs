/*
 * Holds one picture's path and its display window; GenerateImageListFile turns EndTime minus
 * StartTime into the picture's duration.
 */
using System;

namespace VideoSubtitleSynth.Models
{
    /// <summary>
    /// 音频模式下的一张背景图片及其显示时间段
    /// </summary>
    public class ImageItem
    {
        public string FilePath { get; set; } = "";
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
    }
}
