/*
 * Describes a video's size, frame rate and length, and converts between frame numbers and times;
 * the frame-based members return zero when FrameRate is zero or negative.
 */
using System;

namespace VideoSubtitleSynth.Models
{
    /// <summary>
    /// 视频信息模型，包含视频分辨率、帧率和时长等信息
    /// </summary>
    public class VideoInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        
        /// <summary>
        /// 帧率（帧/秒）
        /// </summary>
        public double FrameRate { get; set; }
        
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// 判断是否为竖屏视频（高度大于宽度）
        /// </summary>
        public bool IsPortrait => Height > Width;
        
        /// <summary>
        /// 获取视频的总帧数
        /// </summary>
        public long TotalFrames
        {
            get
            {
                if (FrameRate <= 0)
                    return 0;
                // Truncates toward zero: 10 s at 29.97 fps is 299.7, giving 299 frames.
                return (long)(Duration.TotalSeconds * FrameRate);
            }
        }
        
        /// <summary>
        /// 获取每帧的毫秒数
        /// </summary>
        public double FrameDurationMs
        {
            get
            {
                if (FrameRate <= 0)
                    return 0;
                // At 25 fps each frame lasts 1000 / 25 = 40 ms.
                return 1000.0 / FrameRate;
            }
        }

        /// <summary>
        /// 获取视频尺寸的描述字符串
        /// </summary>
        public string GetDimensionDescription()
        {
            // A square video counts as landscape, since IsPortrait needs Height strictly greater
            // than Width.
            string orientation = IsPortrait ? "竖屏" : "横屏";
            return $"{Width}×{Height} ({orientation})";
        }
        
        /// <summary>
        /// 根据帧号计算对应的时间
        /// </summary>
        /// <param name="frameNumber">帧号（从0开始）</param>
        /// <returns>对应的时间戳</returns>
        public TimeSpan FrameToTime(long frameNumber)
        {
            if (FrameRate <= 0)
                return TimeSpan.Zero;
            // Frame 75 at 25 fps is 75 / 25 = 3 s; no check is made against TotalFrames.
            return TimeSpan.FromSeconds(frameNumber / FrameRate);
        }
        
        /// <summary>
        /// 根据时间计算对应的帧号
        /// </summary>
        /// <param name="time">时间戳</param>
        /// <returns>对应的帧号</returns>
        public long TimeToFrame(TimeSpan time)
        {
            if (FrameRate <= 0)
                return 0;
            // Truncates, so 3.039 s at 25 fps is 75.975 and gives frame 75, the frame that
            // contains that time.
            return (long)(time.TotalSeconds * FrameRate);
        }
    }
}
