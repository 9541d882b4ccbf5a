/*
 * Adds a delayed, LFO-swept copy of a mono feed onto an interleaved stereo buffer. Set turns rate,
 * depth, feedback and level into per-sample values, and Process writes each input into a ring,
 * then reads it back at two moving delays, sine for left and cosine for right. In flanger mode the
 * last left output is fed back into the ring; otherwise feedback is zero.
 */
namespace ZALNEVIK.Core.Effects;

/// <summary>
/// LFO-modulated delay line. LFOs a quarter cycle apart on the two channels give the width,
/// from a mono feed.
/// </summary>
public sealed class Chorus
{
    readonly int _rate;
    readonly float[] _line;
    int _write;
    double _phase;

    double _step;
    double _baseDelay;
    double _depth;
    float _feedback;
    float _level;

    // the flanger's feedback sample, cleared when the effect comes back on
    float _lastLeft;
    bool _wasOn;

    public Chorus(int sampleRate)
    {
        _rate = sampleRate;
        // The longest delay is 8 + 12 = 20 ms for chorus and 4 ms for flanger, so 40 ms plus 4
        // samples (1924 at 48 kHz) keeps every read inside the ring.
        _line = new float[(int)(sampleRate * 0.040) + 4];
    }

    public void Set(ChorusSettings s)
    {
        bool flanger = s.Mode == "flanger";

        _step = 2 * Math.PI * s.RateHz / _rate;
        // At 48 kHz chorus at full depth sweeps between 384 and 960 samples; flanger between 24
        // and 192.
        _baseDelay = (flanger ? 0.5 : 8) * _rate / 1000;
        _depth = (flanger ? 3.5 : 12) * _rate / 1000 * s.Depth / 100;
        _feedback = flanger ? (float)(s.Feedback / 100) : 0;
        _level = (float)(s.Level / 100);
    }

    public void Process(ReadOnlySpan<float> mono, Span<float> stereo, bool on)
    {
        if (!on) { _wasOn = false; return; }
        // Clearing on switch-on keeps audio left from the last time it was on from being heard.
        if (!_wasOn) { Array.Clear(_line); _lastLeft = 0; }
        _wasOn = true;

        int size = _line.Length;

        for (int i = 0; i < mono.Length; i++)
        {
            _line[_write] = mono[i] + _lastLeft * _feedback;

            _phase += _step;
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;

            float left = Read(_baseDelay + _depth * (0.5 + 0.5 * Math.Sin(_phase)));
            float right = Read(_baseDelay + _depth * (0.5 + 0.5 * Math.Cos(_phase)));
            _lastLeft = Math.Abs(left) < 1e-20f ? 0 : left;

            // The wet signal is added, not written, so the stereo buffer must already hold the dry
            // mix and be twice the mono length.
            stereo[2 * i] += left * _level;
            stereo[2 * i + 1] += right * _level;

            if (++_write == size) _write = 0;
        }
    }

    private float Read(double delay)
    {
        int size = _line.Length;
        // The delay is fractional, so reading is a linear interpolation between two neighbouring
        // ring slots, wrapping at the end.
        double pos = _write - delay;
        if (pos < 0) pos += size;

        int a = (int)pos;
        float frac = (float)(pos - a);
        int b = a + 1 == size ? 0 : a + 1;

        return _line[a] + (_line[b] - _line[a]) * frac;
    }
}
