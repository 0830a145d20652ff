/*
 * Describes one video in the list: its path, its length, an optional subtitle file and display
 * strings derived from them.
 */
using System;
using System.IO;

namespace VideoSubtitleSynth.Models
{
    public class VideoItem
    {
        public required string FilePath { get; set; }
        public string FileName => Path.GetFileName(FilePath);
        public TimeSpan Duration { get; set; }
        public string? SubtitleFilePath { get; set; }
        public string DurationStr => Duration.ToString(@"hh\:mm\:ss");
    }
}
