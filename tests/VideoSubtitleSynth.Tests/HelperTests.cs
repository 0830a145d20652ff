/*
 * Checks the helpers that exports rest on, mostly by handing their output to the real ffmpeg and
 * letting it accept or reject it. SRT reading is tried on a file with a BOM, CRLF line ends, a
 * block with no time line and a block with a bad time. SRT writing is tried by converting to ASS
 * and reading the style tags ffmpeg produced. Filter strings, transition names and image lists are
 * run through ffmpeg on generated sources with a null or small output, and the path and settings
 * tests check round trips and defaults.
 */
using System.Text;
using VideoSubtitleSynth.Models;
using VideoSubtitleSynth.Utils;
using Xunit;

namespace VideoSubtitleSynth.Tests
{
    /// <summary>The rules the jobs rest on: SRT reading and writing, filters ffmpeg must accept, paths, settings.</summary>
    public class HelperTests
    {
        [Fact]
        public void SrtIsReadWithBomAndCrLfSkippingBlocksThatAreNoCue()
        {
            string path = Path.Combine(Media.NewDir("srt"), "mixed.srt");
            // Four blocks: a two-line cue, text with no "-->" that is skipped, a time line with xx
            // that fails the pattern and is skipped, and a last cue with no trailing blank line.
            string text = "1\r\n00:00:01,000 --> 00:00:02,500\r\n第一行\r\n第二行\r\n\r\n" +
                          "not a cue\r\nat all\r\n\r\n" +
                          "3\r\n00:00:03,000 --> 00:00:xx,000\r\nbroken time\r\n\r\n" +
                          "4\r\n00:01:02.5 --> 01:00:00,250\r\nlast";
            // new UTF8Encoding(true) writes a BOM, which ReadAllText with Encoding.UTF8 drops
            // before parsing.
            File.WriteAllText(path, text, new UTF8Encoding(true));

            List<SrtItem> cues = SrtHelper.ParseSrtFile(path);
            Assert.Equal(2, cues.Count);
            Assert.Equal("第一行\n第二行", cues[0].Text);
            Assert.Equal(TimeSpan.FromMilliseconds(2500), cues[0].EndTime);
            // Index comes from the block's own number line, so the kept cues are numbered 1 and 4,
            // not 1 and 2.
            Assert.Equal(4, cues[1].Index);
            // "00:01:02.5" takes the dot as separator and pads "5" on the right to 500 ms, giving
            // 1 min 2.5 s; the end reads as 1 h 0 min 0 s 250 ms.
            Assert.Equal(new TimeSpan(0, 0, 1, 2, 500), cues[1].StartTime);
            Assert.Equal(new TimeSpan(0, 1, 0, 0, 250), cues[1].EndTime);
            Assert.Equal("last", cues[1].Text);
        }

        [Fact]
        public void CueOverridesBecomeTagsThatFfmpegTurnsIntoStyles()
        {
            string dir = Media.NewDir("srt");
            string srt = Path.Combine(dir, "styled.srt"), ass = Path.Combine(dir, "styled.ass");
            // The three cues cover bold with a colour, explicit not-bold, and no override at all.
            SrtHelper.SaveSubtitlesToTemp(srt, new List<SrtItem>
            {
                new SrtItem { EndTime = TimeSpan.FromSeconds(1), Text = "红色粗体", IsBoldOverride = true, ColorHexOverride = "#FF0000" },
                new SrtItem { StartTime = TimeSpan.FromSeconds(1), EndTime = TimeSpan.FromSeconds(2), Text = "常规", IsBoldOverride = false },
                new SrtItem { StartTime = TimeSpan.FromSeconds(2), EndTime = TimeSpan.FromSeconds(3), Text = "继承" },
            });
            Media.FFmpeg($"-i \"{srt}\" \"{ass}\"");

            string[] dialogue = File.ReadAllLines(ass).Where(l => l.StartsWith("Dialogue:")).ToArray();
            // The writer emits <b><font color="#FF0000">…</font></b>; ffmpeg turns that into \b1,
            // a colour in ASS blue-green-red order where &HFF& is red, and the closing tags in
            // reverse.
            Assert.EndsWith(",{\\b1}{\\c&HFF&}红色粗体{\\c}{\\b0}", dialogue[0]);
            // The leading </b> becomes {\b0}, switching bold off for this cue.
            Assert.EndsWith(",{\\b0}常规", dialogue[1]);
            // A cue with neither override is written as plain text.
            Assert.EndsWith(",继承", dialogue[2]);
        }

        [Fact]
        public void SubtitleFilterFromSettingsIsAcceptedByFfmpegWithAwkwardPaths()
        {
            // An apostrophe, colon and space appear in the folder, font folder and file name, and
            // each has to survive inside a filter argument.
            string dir = Media.NewDir("filter it's: here");
            string fonts = Path.Combine(dir, "my fonts");
            Directory.CreateDirectory(fonts);
            string srt = Path.Combine(dir, "cue's: file.srt");
            File.Copy(Media.Srt, srt);
            var settings = new AppSettings
            {
                CustomFontPath = Path.Combine(fonts, "custom.ttf"), FontFamily = "DejaVu Sans", BgColorName = "透明",
                TextColorName = "黄色", BorderStyle = 3, IsBold = true, VerticalPosPercent = 20
            };

            string filter = FfmpegBuilder.BuildSubtitleFilter(settings, srt, 320, 240);
            // No double quotes may appear, since the filter is itself placed inside double quotes
            // on the ffmpeg command lines below.
            Assert.DoesNotContain("\"", filter);
            // 20 percent on a 240-pixel-high frame is expected to give MarginV=58.
            Assert.Contains("MarginV=58", filter);
            // The same filter must work both as a -vf chain and between labels in -filter_complex.
            Media.FFmpeg($"-f lavfi -i color=s=320x240:d=2 -vf \"{filter}\" -f null -");
            Media.FFmpeg($"-f lavfi -i color=s=320x240:d=2 -filter_complex \"[0:v]{filter}[v]\" -map \"[v]\" -f null -");
        }

        [Fact]
        public void ImageListShowsEachPictureForItsOwnTime()
        {
            string dir = Media.NewDir("images");
            string list = Path.Combine(dir, "list.txt"), output = Path.Combine(dir, "out.mp4");
            FfmpegBuilder.GenerateImageListFile(list, new List<ImageItem>
            {
                new ImageItem { FilePath = Media.Red, EndTime = TimeSpan.FromSeconds(1.5) },
                new ImageItem { FilePath = Media.Blue, StartTime = TimeSpan.FromSeconds(1.5), EndTime = TimeSpan.FromSeconds(4) },
            });
            // -safe 0 lets the concat list name absolute paths; scale and fps give both pictures
            // one size and rate.
            Media.FFmpeg($"-reinit_filter 0 -f concat -safe 0 -i \"{list}\" -vf setpts=PTS-STARTPTS,scale=64:64,fps=10,format=yuv420p \"{output}\"");
            Assert.InRange(Media.Duration(output), 3.9, 4.2);
        }

        [Fact]
        public void EveryColourEffectWorksAfterACommaAndBetweenLabels()
        {
            foreach (PresetEffect effect in Enum.GetValues(typeof(PresetEffect)))
            {
                string filter = new AdvancedSettings { PresetEffect = effect }.GetFFmpegEffectFilter();
                // None yields an empty string and is not run through ffmpeg.
                if (effect == PresetEffect.None) { Assert.Equal("", filter); continue; }
                // Each effect must parse after a comma in a -vf chain and, on the next line,
                // between [0:v] and an output label.
                Media.FFmpeg($"-f lavfi -i testsrc=s=64x64:d=0.2 -vf \"format=yuv420p,{filter}\" -f null -");
                Media.FFmpeg($"-f lavfi -i testsrc=s=64x64:d=0.2 -filter_complex \"[0:v]{filter}[v_preset]\" -map \"[v_preset]\" -f null -");
            }
        }

        [Fact]
        public void EveryTransitionIsAnXfadeTransition()
        {
            foreach (TransitionType type in Enum.GetValues(typeof(TransitionType)))
            {
                string name = new AdvancedSettings { TransitionType = type }.GetFFmpegTransitionName();
                // Each name must be accepted by xfade; two 1-second colour sources with a
                // 0.5-second fade starting at 0.5 are enough to build the graph.
                Media.FFmpeg($"-f lavfi -i color=red:s=64x64:d=1 -f lavfi -i color=blue:s=64x64:d=1 -filter_complex \"[0:v][1:v]xfade=transition={name}:duration=0.5:offset=0.5[v]\" -map \"[v]\" -f null -");
            }
        }

        [Fact]
        public void RelativePathsResolveBackFromTheProjectFolder()
        {
            string root = Media.NewDir("paths");
            string project = Path.Combine(root, "a", "proj");
            // A file below the project, one beside it, and one in a sibling folder with a space in
            // its name, which needs steps up out of the project.
            foreach (string file in new[] { Path.Combine(project, "Sources", "x.mp4"), Path.Combine(project, "y.srt"), Path.Combine(root, "b", "z z.png") })
            {
                string relative = PathHelper.MakeRelativePath(project, file);
                Assert.False(Path.IsPathRooted(relative), relative);
                // The relative path must not be rooted and must resolve back to the exact original
                // through GetFullPath.
                Assert.Equal(file, Path.GetFullPath(Path.Combine(project, relative)));
            }
        }

        [Fact]
        public void SettingsFileThatIsMissingOrUnreadableGivesTheDefaults()
        {
            // settings.json is written into the folder NewConfig returns; before that nothing is
            // there and Load gives the default font size of 20.
            string config = Ui.NewConfig();
            Assert.Equal(20, AppSettings.Load().FontSize);
            File.WriteAllText(Path.Combine(config, "settings.json"), "{ not json");
            // Unparsable JSON also falls back to the defaults, here Landscape and border style 1.
            AppSettings settings = AppSettings.Load();
            Assert.Equal("Landscape", settings.Orientation);
            Assert.Equal(1, settings.BorderStyle);
        }
    }
}
