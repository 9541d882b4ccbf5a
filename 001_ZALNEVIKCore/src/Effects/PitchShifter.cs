namespace ZALNEVIK.Core.Effects;

/// <summary>
/// A streaming pitch shifter, one sample at a time: two taps read a delay line whose delay sweeps
/// through one window at the speed the ratio asks for, half a window apart, each faded in and out
/// with a sine-squared window. When a tap jumps back (while silent) it picks, within half a window,
/// the spot that best matches what the other tap is playing, so the crossfade does not cancel.
/// </summary>
public sealed class PitchShifter
{
    readonly float[] _line;
    readonly double _window;
    readonly int _search;
    readonly int[] _offset = new int[2];
    readonly double[] _position = new double[2];
    int _write;
    double _phase;

    public PitchShifter(int sampleRate, double windowMs)
    {
        _window = Math.Max(8, windowMs * sampleRate / 1000);
        _search = (int)(_window / 2);
        _line = new float[(int)_window + _search + _search / 2 + 4];
        Reset();
    }

    /// <summary>The mean delay: half a window of sweep plus half of the alignment range.</summary>
    public int LatencySamples => (int)Math.Round(_window / 2) + _search / 2;

    public void Reset()
    {
        Array.Clear(_line);
        _write = 0;
        _phase = 0;
        _offset[0] = _offset[1] = _search / 2;
        _position[0] = 0;
        _position[1] = 0.5;
    }

    /// <summary>The next output sample; ratio 2 is an octave up, 0.5 an octave down, 1 a plain delay.</summary>
    public float Process(float sample, double ratio)
    {
        _line[_write] = sample;

        // The delay shrinks by (ratio - 1) samples per sample, so the taps read at the ratio's speed.
        _phase += (1 - ratio) / _window;
        _phase -= Math.Floor(_phase);

        double result = 0;
        for (int i = 0; i < 2; i++)
        {
            double position = _phase + 0.5 * i;
            if (position >= 1) position -= 1;
            // A jump of more than half the sweep means this tap has wrapped round: it is silent now.
            if (Math.Abs(position - _position[i]) > 0.5) _offset[i] = Align(position * _window, Delay(1 - i));
            _position[i] = position;
            double gain = Math.Sin(Math.PI * position);
            result += Read(Delay(i)) * gain * gain;
        }

        if (++_write == _line.Length) _write = 0;
        return (float)result;
    }

    private double Delay(int tap) => _position[tap] * _window + _offset[tap];

    /// <summary>The offset, 0 to half a window, whose signal best follows the other tap's.</summary>
    private int Align(double start, double other)
    {
        int length = _search / 2, best = _search / 2;
        double bestScore = double.NegativeInfinity;
        for (int o = 0; o <= _search; o += 2)
        {
            double cross = 0, energy = 1e-9;
            for (int k = 0; k < length; k += 4)
            {
                double a = Read(other + k), b = Read(start + o + k);
                cross += a * b;
                energy += b * b;
            }
            double score = cross / Math.Sqrt(energy);
            if (score > bestScore) { bestScore = score; best = o; }
        }
        return best;
    }

    /// <summary>The line read at a fractional delay, linearly interpolated.</summary>
    private double Read(double delay)
    {
        int whole = (int)delay;
        double frac = delay - whole;
        int i = _write - whole;
        if (i < 0) i += _line.Length;
        int j = i == 0 ? _line.Length - 1 : i - 1;
        return _line[i] + (_line[j] - _line[i]) * frac;
    }
}
