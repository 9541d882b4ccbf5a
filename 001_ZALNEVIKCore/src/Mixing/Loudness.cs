using ZALNEVIK.Core.Effects;

namespace ZALNEVIK.Core.Mixing;

/// <summary>
/// Integrated loudness after ITU-R BS.1770 (the LUFS of EBU R128): K-weighted mean square over
/// 400 ms blocks taken every 100 ms, an absolute gate at -70 LUFS and a relative gate 10 LU
/// under the mean of what passed it. Every channel weighs 1, as for stereo.
/// </summary>
public sealed class Loudness
{
    /// <summary>The level songs are brought to by <see cref="GainLinear"/>.</summary>
    public const double TargetLufs = -16;

    /// <summary>The most a quiet song is raised: the deck's normalisation tops out at ×4.</summary>
    public const double MaxBoostDb = 12;

    private const double AbsoluteGate = -70;

    private readonly int _channels;
    private readonly Biquad[] _shelf, _highPass;
    private readonly int _stepFrames;
    private readonly List<double> _steps = [];   // mean square of each 100 ms step
    private readonly List<double> _blocks = [];  // mean square of each 400 ms block
    private double _sum;
    private int _inStep;
    private int _channel;

    public Loudness(int sampleRate, int channels)
    {
        _channels = Math.Max(1, channels);
        _shelf = new Biquad[_channels];
        _highPass = new Biquad[_channels];
        for (int c = 0; c < _channels; c++)
        {
            // The K filter: a +4 dB shelf for the head, then the RLB high-pass.
            _shelf[c] = new Biquad();
            _shelf[c].HighShelf(sampleRate, 1500, 4);
            _highPass[c] = new Biquad();
            _highPass[c].HighPass(sampleRate, 38, 0.5);
        }
        _stepFrames = Math.Max(1, sampleRate / 10);
    }

    /// <summary>Measures the next interleaved piece; pieces may split frames anywhere.</summary>
    public void Add(ReadOnlySpan<float> interleaved)
    {
        foreach (float s in interleaved)
        {
            float k = _highPass[_channel].Process(_shelf[_channel].Process(s));
            _sum += k * k;
            if (++_channel < _channels) continue;
            _channel = 0;
            if (++_inStep < _stepFrames) continue;
            _steps.Add(_sum / _stepFrames);
            _sum = 0;
            _inStep = 0;
            // A block is the last four steps: 400 ms overlapping by 75%.
            if (_steps.Count >= 4)
                _blocks.Add((_steps[^1] + _steps[^2] + _steps[^3] + _steps[^4]) / 4);
        }
    }

    /// <summary>The integrated loudness in LUFS; null when nothing passes the absolute gate.</summary>
    public double? Lufs()
    {
        var loud = _blocks.Where(b => Lufs(b) > AbsoluteGate).ToList();
        if (loud.Count == 0) return null;
        double relative = Lufs(loud.Average()) - 10;
        var kept = loud.Where(b => Lufs(b) > relative).ToList();
        return Lufs(kept.Average());
    }

    private static double Lufs(double meanSquare) => -0.691 + 10 * Math.Log10(Math.Max(meanSquare, 1e-20));

    /// <summary>
    /// The gain that brings a song measured at <paramref name="lufs"/> to
    /// <see cref="TargetLufs"/>, raising it by <see cref="MaxBoostDb"/> at most. Unity when the
    /// loudness is unknown or at the gate (silence).
    /// </summary>
    public static float GainLinear(double? lufs)
    {
        if (lufs is not { } l || l <= AbsoluteGate) return 1f;
        return Dsp.DbToGain(Math.Min(MaxBoostDb, TargetLufs - l));
    }
}
