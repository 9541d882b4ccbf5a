using System.Numerics;

namespace ZALNEVIK.Core.Effects;

/// <summary>
/// A YIN pitch detector over a ring buffer. Samples arrive in small blocks; every 10 ms the last
/// window is analysed and a new estimate is published in <see cref="Frequency"/>.
/// </summary>
public sealed class PitchDetector
{
    /// <summary>The dip of the normalised difference that counts as a period.</summary>
    const double Threshold = 0.15;
    /// <summary>Below this RMS (about -70 dBFS) the input counts as silence.</summary>
    const double SilenceRms = 3e-4;

    readonly int _rate;
    readonly int _hop;
    float[] _ring = [];
    float[] _frame = [];
    double[] _diff = [];
    int _write;
    int _pending;
    int _minLag, _maxLag;

    /// <summary>The last estimate in Hz; 0 when unvoiced.</summary>
    public double Frequency { get; private set; }

    public PitchDetector(int sampleRate)
    {
        _rate = sampleRate;
        _hop = Math.Max(1, sampleRate / 100);
        var (min, max, _) = VoiceTypes.Range(VoiceTypes.Any);
        SetRange(min, max);
    }

    /// <summary>The lowest and highest pitch to look for; the window covers two of the longest periods.</summary>
    public void SetRange(double minHz, double maxHz)
    {
        _minLag = Math.Max(2, (int)(_rate / maxHz));
        _maxLag = Math.Max(_minLag + 2, (int)Math.Ceiling(_rate / minHz));
        _ring = new float[2 * _maxLag + 1];
        _frame = new float[_ring.Length];
        _diff = new double[_maxLag + 2];
        Reset();
    }

    public void Reset()
    {
        Array.Clear(_ring);
        _write = 0;
        _pending = 0;
        Frequency = 0;
    }

    /// <summary>Takes a block of samples; true when a new estimate is ready.</summary>
    public bool Process(ReadOnlySpan<float> block)
    {
        foreach (float s in block)
        {
            _ring[_write] = s;
            if (++_write == _ring.Length) _write = 0;
        }
        _pending += block.Length;
        if (_pending < _hop) return false;
        _pending = 0;
        Frequency = Estimate();
        return true;
    }

    private double Estimate()
    {
        // Oldest sample first.
        int n = _ring.Length, w = _maxLag;
        _ring.AsSpan(_write).CopyTo(_frame);
        _ring.AsSpan(0, _write).CopyTo(_frame.AsSpan(n - _write));

        double energy = 0;
        for (int j = 0; j < n; j++) energy += _frame[j] * _frame[j];
        if (Math.Sqrt(energy / n) < SilenceRms) return 0;

        // Difference function, then its cumulative mean normalisation (YIN steps 2 and 3).
        ReadOnlySpan<float> x = _frame;
        double sum = 0;
        _diff[0] = 1;
        for (int tau = 1; tau <= _maxLag + 1; tau++)
        {
            double d = SquaredDistance(x.Slice(0, w), x.Slice(tau, w));
            sum += d;
            _diff[tau] = sum > 0 ? d * tau / sum : 1;
        }

        // The first dip under the threshold, followed down to its minimum.
        for (int tau = _minLag; tau <= _maxLag; tau++)
        {
            if (_diff[tau] >= Threshold) continue;
            while (tau < _maxLag && _diff[tau + 1] < _diff[tau]) tau++;
            // Parabolic interpolation between the neighbours gives the fraction of a sample.
            double a = _diff[tau - 1], b = _diff[tau], c = _diff[tau + 1];
            double den = a - 2 * b + c;
            double period = tau + (den > 0 ? 0.5 * (a - c) / den : 0);
            return _rate / period;
        }
        return 0;
    }

    private static double SquaredDistance(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        int i = 0;
        float total = 0;
        if (Vector.IsHardwareAccelerated && a.Length >= Vector<float>.Count)
        {
            var acc = Vector<float>.Zero;
            for (; i <= a.Length - Vector<float>.Count; i += Vector<float>.Count)
            {
                var d = new Vector<float>(a.Slice(i)) - new Vector<float>(b.Slice(i));
                acc += d * d;
            }
            total = Vector.Sum(acc);
        }
        for (; i < a.Length; i++) total += (a[i] - b[i]) * (a[i] - b[i]);
        return total;
    }
}
