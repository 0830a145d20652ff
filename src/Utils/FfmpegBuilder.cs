using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using VideoSubtitleSynth.Models;

namespace VideoSubtitleSynth.Utils
{
    /// <summary>
    /// 生成 ffmpeg 滤镜与输入列表
    /// </summary>
    public static class FfmpegBuilder
    {
        /// <summary>
        /// libass lays an SRT out on a canvas 288 units high and scales it to the frame, so font
        /// size and margin in these units keep their share of any frame.
        /// </summary>
        private const int SrtCanvasHeight = 288;

        private static readonly (string Name, string Rgb)[] ColorNames =
        {
            ("白色", "FFFFFF"), ("黑色", "000000"), ("红色", "FF0000"), ("绿色", "00FF00"),
            ("蓝色", "0000FF"), ("黄色", "FFFF00"), ("灰色", "808080")
        };

        /// <summary>
        /// One subtitles= filter with no labels and no double quotes, styled from the settings. The
        /// target frame size is not needed: MarginV is VerticalPosPercent percent of the canvas
        /// height, which libass scales to whatever frame it draws on.
        /// </summary>
        public static string BuildSubtitleFilter(AppSettings settings, string srtPath, int targetW, int targetH)
        {
            string backColor = ToAssColor(settings.BgColorName, "000000");
            var style = new List<string>
            {
                "FontName=" + settings.FontFamily,
                "FontSize=" + settings.FontSize,
                "PrimaryColour=" + ToAssColor(settings.TextColorName, "FFFFFF"),
                "OutlineColour=" + backColor,
                "BackColour=" + backColor,
                "BorderStyle=" + settings.BorderStyle,
                "Outline=2",
                "Shadow=0",
                "Bold=" + (settings.IsBold ? 1 : 0),
                "Alignment=2",
                "MarginV=" + (int)Math.Round(settings.VerticalPosPercent * SrtCanvasHeight / 100.0)
            };

            string filter = $"subtitles=filename='{PathHelper.EscapeFilterPath(srtPath)}'";
            if (!string.IsNullOrEmpty(settings.CustomFontPath))
                filter += $":fontsdir='{PathHelper.EscapeFilterPath(Path.GetDirectoryName(settings.CustomFontPath) ?? "")}'";
            return filter + $":force_style='{string.Join(",", style)}'";
        }

        /// <summary>
        /// A combo text such as "白色 (默认)" as an ASS colour (&amp;HAABBGGRR); 透明 is fully
        /// transparent.
        /// </summary>
        private static string ToAssColor(string name, string fallbackRgb)
        {
            if (name.StartsWith("透明")) return "&HFF000000";
            string rgb = ColorNames.FirstOrDefault(c => name.StartsWith(c.Name)).Rgb ?? fallbackRgb;
            return "&H00" + rgb.Substring(4, 2) + rgb.Substring(2, 2) + rgb.Substring(0, 2);
        }

        /// <summary>
        /// Writes the list that "-f concat -safe 0 -i" reads: each picture with its EndTime −
        /// StartTime as duration. The concat demuxer drops the last entry's duration unless the
        /// file is listed once more, so the last picture is repeated.
        /// </summary>
        public static void GenerateImageListFile(string path, List<ImageItem> images)
        {
            var sb = new StringBuilder();
            foreach (var image in images)
            {
                sb.Append(ConcatEntry(image.FilePath));
                sb.Append("duration ").Append((image.EndTime - image.StartTime).TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)).Append('\n');
            }
            if (images.Count > 0) sb.Append(ConcatEntry(images[images.Count - 1].FilePath));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private static string ConcatEntry(string filePath) => "file '" + filePath.Replace("\\", "/").Replace("'", @"'\''") + "'\n";
    }
}
