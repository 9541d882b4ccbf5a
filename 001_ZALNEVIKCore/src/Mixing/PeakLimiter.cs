using ZALNEVIK.Core.Effects;

namespace ZALNEVIK.Core.Mixing;

/// <summary>
/// The last word on the output: one gain for all channels, taken down at once to whatever keeps
/// the loudest channel of the frame at the ceiling, and let back up to unity with a one-pole
/// release. With an instant attack no frame passes above the ceiling.
/// </summary>
public sealed class PeakLimiter
{
    private readonly float _ceiling;
    private readonly float _release;
    private float _gain = 1f;

    public PeakLimiter(int sampleRate, float ceiling, double releaseMs)
    {
        _ceiling = ceiling;
        _release = Dsp.Coefficient(releaseMs, sampleRate);
    }

    /// <summary>Limits the interleaved block in place.</summary>
    public void Process(Span<float> interleaved, int channels)
    {
        int frames = interleaved.Length / channels;
        for (int f = 0; f < frames; f++)
        {
            var frame = interleaved.Slice(f * channels, channels);
            float peak = 0f;
            foreach (float v in frame) peak = Math.Max(peak, Math.Abs(v));
            // Release toward unity first, then take the gain down if this frame needs it.
            _gain = _release * _gain + (1 - _release);
            if (peak * _gain > _ceiling) _gain = _ceiling / peak;
            if (_gain >= 1f) continue;
            for (int c = 0; c < channels; c++) frame[c] *= _gain;
        }
    }
}
