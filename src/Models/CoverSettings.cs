using System.IO;

namespace VideoSubtitleSynth.Models
{
    /// <summary>
    /// 封面设置：一张图片在正片前显示 Duration 秒，可淡入淡出并叠加文字
    /// </summary>
    public class CoverSettings
    {
        public string ImagePath { get; set; } = "";
        public double Duration { get; set; } = 3.0;
        public double FadeDuration { get; set; } = 0.5;
        public bool FadeIn { get; set; } = true;
        public bool FadeOut { get; set; } = true;
        public string TextOverlay { get; set; } = "";
        public string TextColor { get; set; } = "#FFFFFF";
        public TextPosition TextPosition { get; set; } = TextPosition.Center;
        public int TextFontSize { get; set; } = 72;
        public string TextFontFamily { get; set; } = "";

        /// <summary>
        /// The export puts a cover in front only when its picture exists.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(ImagePath) && File.Exists(ImagePath);
    }
}
