/*
 * Creates small test media with the machine's ffmpeg into one fresh temp folder, the first time
 * any path property is read, and gives helpers that run ffmpeg and ffprobe. Every path property
 * goes through Dir, so reading Clip1 or Srt first triggers Make, and later reads reuse the folder.
 * Run starts the tool, collects both output streams, throws with stderr on a nonzero exit, and
 * returns either stdout or stderr.
 */
using System.Diagnostics;

namespace VideoSubtitleSynth.Tests
{
    /// <summary>
    /// Small media made with the machine's ffmpeg once per run: two clips (the second without
    /// audio), an audio file, two pictures and an SRT file.
    /// </summary>
    internal static class Media
    {
        /// <summary>
        /// Lazy's default thread-safe mode runs Make once per process; if it throws, that exception
        /// is cached and rethrown on every later read.
        /// </summary>
        private static readonly Lazy<string> Folder = new Lazy<string>(Make);

        public static string Dir => Folder.Value;
        public static string Clip1 => Path.Combine(Dir, "clip1.mp4");          // 4 s, 640x360, with audio
        public static string Clip2 => Path.Combine(Dir, "clip2 silent.mp4");   // 3 s, no audio
        public static string Audio => Path.Combine(Dir, "voice.mp3");          // 6 s
        public static string Red => Path.Combine(Dir, "red.png");
        public static string Blue => Path.Combine(Dir, "blue.png");
        public static string Srt => Path.Combine(Dir, "subs.srt");

        public static string NewDir(string name)
        {
            // The first 8 hex digits of a GUID keep repeated calls with the same name apart, for
            // example media-xxxxxxxx under vss-tests.
            string dir = Path.Combine(Path.GetTempPath(), "vss-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string Make()
        {
            string dir = NewDir("media");
            // Both lavfi sources never end, so the -t 4 after the inputs is what limits the clip
            // to 4 s.
            FFmpeg($"-f lavfi -i testsrc=size=640x360:rate=25 -f lavfi -i sine=frequency=440 -t 4 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{Path.Combine(dir, "clip1.mp4")}\"");
            // With no audio input, this clip has no audio stream, and the space in its name
            // exercises quoting.
            FFmpeg($"-f lavfi -i testsrc2=size=640x360:rate=30 -t 3 -c:v libx264 -pix_fmt yuv420p \"{Path.Combine(dir, "clip2 silent.mp4")}\"");
            FFmpeg($"-f lavfi -i sine=frequency=330 -t 6 \"{Path.Combine(dir, "voice.mp3")}\"");
            // The red image is landscape (800x600) and the blue one is portrait (600x800).
            FFmpeg($"-f lavfi -i color=c=red:s=800x600 -frames:v 1 \"{Path.Combine(dir, "red.png")}\"");
            FFmpeg($"-f lavfi -i color=c=blue:s=600x800 -frames:v 1 \"{Path.Combine(dir, "blue.png")}\"");
            // The SRT has a Chinese first cue and a second cue of two rows.
            File.WriteAllText(Path.Combine(dir, "subs.srt"), "1\n00:00:00,500 --> 00:00:02,000\n你好，世界\n\n2\n00:00:02,200 --> 00:00:03,800\nSecond line\nwith two rows\n\n");
            return dir;
        }

        /// <summary>Runs ffmpeg and returns its stderr; throws when it fails.</summary>
        public static string FFmpeg(string args) => Run("ffmpeg", "-v error -y " + args);

        /// <summary>
        /// The csv=p=0 output is the bare number, and InvariantCulture parses its dot whatever the
        /// machine's locale.
        /// </summary>
        public static double Duration(string file) =>
            double.Parse(Run("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{file}\"", stdout: true).Trim(), System.Globalization.CultureInfo.InvariantCulture);

        public static string Run(string exe, string args, bool stdout = false)
        {
            var psi = new ProcessStartInfo(exe, args) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
            using (var p = Process.Start(psi)!)
            {
                // Stdout is read asynchronously while stderr is read to the end, so neither pipe
                // can fill and stall the child.
                var output = p.StandardOutput.ReadToEndAsync();
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception($"{exe} {args} failed: {err}");
                return stdout ? output.Result : err;
            }
        }
    }
}
