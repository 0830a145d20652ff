/*
 * Holds the export and subtitle-style settings and stores them as indented UTF-8 JSON under the
 * user's application-data folder. Load falls back to a new default object on any failure. Save
 * creates the folder before writing and lets its exceptions through.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace VideoSubtitleSynth.Models
{
    /// <summary>
    /// 导出与字幕外观设置。保存在 ApplicationData\VideoSubtitleSynth\settings.json，工程文件中也会嵌入一份。
    /// The defaults are the main window's first values.
    /// </summary>
    public class AppSettings
    {
        public string Orientation { get; set; } = "Landscape"; // Landscape / Portrait / Original
        public int FontSize { get; set; } = 20;
        public string FontFamily { get; set; } = "Arial";
        /// <summary>
        /// Stored as the combo's display text, whose leading colour name SettingsForm and
        /// FfmpegBuilder match on.
        /// </summary>
        public string TextColorName { get; set; } = "白色 (默认)";
        public string BgColorName { get; set; } = "黑色 (默认)";
        public int BorderStyle { get; set; } = 1; // 1=描边, 3=背景框
        public bool IsBold { get; set; } = false;
        /// <summary>
        /// This is a percent of frame height; BuildSubtitleFilter turns the default 10 into MarginV
        /// 29 on its 288-unit canvas (10 × 288 / 100 = 28.8, rounded).
        /// </summary>
        public int VerticalPosPercent { get; set; } = 10;
        public string CustomFontPath { get; set; } = "";
        public string DefaultOutputPath { get; set; } = "";

        private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VideoSubtitleSynth", "settings.json");

        /// <summary>
        /// A missing or unreadable file gives the defaults.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath, Encoding.UTF8)) ?? new AppSettings();
            }
            catch { }
            // Any read or parse error is swallowed, so a bad file yields defaults instead of an
            // exception.
            return new AppSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        }
    }
}
