/*
 * Carries a copy percentage and the name of the file being copied.
 */
namespace VideoSubtitleSynth.Models
{
    /// <summary>
    /// 保存工程时复制源文件的进度（0–100）与当前文件名
    /// </summary>
    public class CopyProgressReport
    {
        public int Progress { get; set; }
        public string FileName { get; set; } = "";
    }
}
