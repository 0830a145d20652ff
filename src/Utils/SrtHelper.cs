using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VideoSubtitleSynth.Models;

namespace VideoSubtitleSynth.Utils
{
    /// <summary>
    /// 读取与写出 SRT 字幕
    /// </summary>
    public static class SrtHelper
    {
        private static readonly Regex TimeLine = new Regex(@"^(\d+):(\d{1,2}):(\d{1,2})[,.](\d{1,3})\s*-->\s*(\d+):(\d{1,2}):(\d{1,2})[,.](\d{1,3})");

        /// <summary>
        /// Reads UTF-8, with or without BOM. A block with no valid time line is not a cue and is
        /// skipped; the text keeps its lines, joined with "\n".
        /// </summary>
        public static List<SrtItem> ParseSrtFile(string path)
        {
            var items = new List<SrtItem>();
            string content = File.ReadAllText(path, Encoding.UTF8).Replace("\r\n", "\n").Replace('\r', '\n');

            foreach (string block in Regex.Split(content, @"\n[ \t]*\n"))
            {
                List<string> lines = block.Trim().Split('\n').Select(l => l.TrimEnd()).ToList();
                int timeIndex = lines.FindIndex(l => l.Contains("-->"));
                if (timeIndex < 0 || timeIndex > 1) continue;

                Match m = TimeLine.Match(lines[timeIndex].Trim());
                if (!m.Success) continue;

                items.Add(new SrtItem
                {
                    Index = timeIndex == 1 && int.TryParse(lines[0].Trim(), out int number) ? number : items.Count + 1,
                    StartTime = ToTime(m, 1),
                    EndTime = ToTime(m, 5),
                    Text = string.Join("\n", lines.Skip(timeIndex + 1))
                });
            }
            return items;
        }

        private static TimeSpan ToTime(Match m, int group)
        {
            return new TimeSpan(0, int.Parse(m.Groups[group].Value), int.Parse(m.Groups[group + 1].Value), int.Parse(m.Groups[group + 2].Value),
                int.Parse(m.Groups[group + 3].Value.PadRight(3, '0')));
        }

        /// <summary>
        /// Writes the cues as an SRT for ffmpeg's subtitles filter. A cue's colour override
        /// becomes a font tag; its bold override becomes &lt;b&gt;…&lt;/b&gt;, or a leading
        /// &lt;/b&gt; for "not bold", which ffmpeg reads as bold off. Null keeps the global style.
        /// </summary>
        public static void SaveSubtitlesToTemp(string path, List<SrtItem> items)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < items.Count; i++)
            {
                SrtItem item = items[i];
                string text = item.Text;
                if (!string.IsNullOrEmpty(item.ColorHexOverride))
                    text = $"<font color=\"{item.ColorHexOverride}\">{text}</font>";
                if (item.IsBoldOverride == true)
                    text = "<b>" + text + "</b>";
                else if (item.IsBoldOverride == false)
                    text = "</b>" + text;

                sb.Append(i + 1).Append('\n').Append(item.FormattedTime).Append('\n').Append(text).Append("\n\n");
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
