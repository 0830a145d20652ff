/*
 * Packages an index and an SrtItem as event data; both are set once in the constructor and
 * read-only afterward.
 */
using VideoSubtitleSynth.Models;

namespace VideoSubtitleSynth.Forms
{
    /// <summary>
    /// 字幕更新事件参数
    /// </summary>
    public class SubtitleUpdatedEventArgs : EventArgs
    {
        public int Index { get; }
        public SrtItem SrtItem { get; }

        /// <summary>
        /// A null subtitleItem is stored as given.
        /// </summary>
        public SubtitleUpdatedEventArgs(int index, SrtItem subtitleItem)
        {
            Index = index;
            SrtItem = subtitleItem;
        }
    }
}
