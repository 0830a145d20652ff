using VideoSubtitleSynth.Models;

namespace VideoSubtitleSynth.Forms
{
}
