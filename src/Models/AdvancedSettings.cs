/*
 * Holds the colour-effect and transition choices and turns them into ffmpeg text.
 * GetFFmpegEffectFilter gives a filter chain for the preset effect, or an empty string for none.
 * GetFFmpegTransitionName gives an xfade transition name and falls back to fade.
 */
namespace VideoSubtitleSynth.Models
{
    /// <summary>
    /// 高级设置：调色效果与转场
    /// </summary>
    public class AdvancedSettings
    {
        public PresetEffect PresetEffect { get; set; } = PresetEffect.None;
        public TransitionType TransitionType { get; set; } = TransitionType.None;
        public double TransitionDuration { get; set; } = 1.0; // 秒
        public bool EnableIntroTransition { get; set; } = false;
        public bool EnableOutroTransition { get; set; } = false;

        /// <summary>
        /// A comma-separated ffmpeg filter chain with no labels, so it fits after a comma in -vf
        /// and between two labels in -filter_complex. None gives "".
        /// </summary>
        public string GetFFmpegEffectFilter()
        {
            switch (PresetEffect)
            {
                // Raises contrast by 15%, lowers saturation by 15% and darkens slightly.
                case PresetEffect.Cinematic: return "eq=contrast=1.15:saturation=0.85:brightness=-0.03";
                case PresetEffect.Vintage: return "curves=preset=vintage";
                // Saturation 0 removes all colour.
                case PresetEffect.BlackWhite: return "hue=s=0";
                case PresetEffect.HighContrast: return "eq=contrast=1.5";
                // Shifts red up and blue down; Cool below is the mirror image.
                case PresetEffect.Warm: return "colorbalance=rm=0.12:bm=-0.12";
                case PresetEffect.Cool: return "colorbalance=rm=-0.12:bm=0.12";
                case PresetEffect.Sharpen: return "unsharp=5:5:1.0";
                case PresetEffect.Soft: return "gblur=sigma=1.2";
                default: return "";
            }
        }

        /// <summary>
        /// The xfade transition name for TransitionType.
        /// </summary>
        public string GetFFmpegTransitionName()
        {
            switch (TransitionType)
            {
                case TransitionType.SlideLeft: return "slideleft";
                case TransitionType.SlideRight: return "slideright";
                case TransitionType.SlideUp: return "slideup";
                case TransitionType.SlideDown: return "slidedown";
                // Zoom uses the zoom-in variant.
                case TransitionType.Zoom: return "zoomin";
                case TransitionType.Dissolve: return "dissolve";
                case TransitionType.CircleOpen: return "circleopen";
                case TransitionType.CircleClose: return "circleclose";
                // Wipe uses the left-moving wipe.
                case TransitionType.Wipe: return "wipeleft";
                // Every transition type without its own case above, None included, gives fade.
                default: return "fade";
            }
        }
    }
}
