using System;
using System.IO;
using System.Linq;

namespace VideoSubtitleSynth.Utils
{
    /// <summary>
    /// 查找 ffmpeg 组件、转义滤镜路径、计算相对路径
    /// </summary>
    public static class PathHelper
    {
        public static string? GetFFmpegPath() => FindTool("ffmpeg");

        public static string? GetFFplayPath() => FindTool("ffplay");

        /// <summary>
        /// The ffprobe that stands beside the given ffmpeg.
        /// </summary>
        public static string GetFFprobePath(string ffmpegPath)
        {
            return Path.Combine(Path.GetDirectoryName(ffmpegPath) ?? "", "ffprobe" + Path.GetExtension(ffmpegPath));
        }

        /// <summary>
        /// The program beside the exe first, then on PATH; null when neither has it.
        /// </summary>
        private static string? FindTool(string name)
        {
            string fileName = Environment.OSVersion.Platform == PlatformID.Win32NT ? name + ".exe" : name;
            var folders = new[] { AppContext.BaseDirectory }.Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            foreach (string folder in folders.Select(f => f.Trim('"')).Where(f => f.Length > 0))
            {
                string candidate = Path.Combine(folder, fileName);
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
            return null;
        }

        /// <summary>
        /// Escapes a path for a single-quoted filter option such as textfile='…'. ffmpeg unquotes
        /// the filter graph first and the option string second, so ':' and a quote need a
        /// backslash that survives the first pass; no backslash is doubled, because Mono splits
        /// process arguments like a shell and would halve it. Example: C:\a\it's.txt gives
        /// C\:/a/it\'\''s.txt.
        /// </summary>
        public static string EscapeFilterPath(string path)
        {
            return path.Replace("\\", "/").Replace(":", "\\:").Replace("'", @"\'\''");
        }

        /// <summary>
        /// The path of file relative to folder, which Path.Combine(folder, result) resolves back.
        /// A file on another drive keeps its full path.
        /// </summary>
        public static string MakeRelativePath(string folder, string file)
        {
            char sep = Path.DirectorySeparatorChar;
            var comparison = Environment.OSVersion.Platform == PlatformID.Win32NT ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            string[] from = Path.GetFullPath(folder).TrimEnd(sep, Path.AltDirectorySeparatorChar).Split(sep);
            string[] to = Path.GetFullPath(file).Split(sep);

            int common = 0;
            while (common < from.Length && common < to.Length - 1 && string.Equals(from[common], to[common], comparison)) common++;
            if (common == 0) return Path.GetFullPath(file);

            return string.Join(sep.ToString(), Enumerable.Repeat("..", from.Length - common).Concat(to.Skip(common)));
        }
    }
}
