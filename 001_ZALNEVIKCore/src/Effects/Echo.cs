namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Feedback delay with a high cut in the repeats and optional ping-pong.
/// </summary>
/// <remarks>
/// Time follows through a one pole smooth while the delay time changes, meaning the
/// pitch rises or lowers as the time moves, so you hear the line playing back as it slides.
/// </remarks>
public sealed class Echo
{
    readonly int _rate;
    readonly float[] _left, _right;
    int _write;

    float _delay, _target;
    float _feedback, _level;
    bool _pingPong;
    float _damp; // feedback low pass coefficient
    float _lpLeft, _lpRight;
    bool _wasOn;

    public Echo(int rate)
    {
        _rate = rate;
        // Delay times above 1.6 s do not fit this line.
        int size = (int)(rate * 1600d / 1000); // 1.6 s
        _left = new float[size];
        _right = new float[size];
    }

    public void Set(EchoSettings s)
    {
        _target = (float)(s.TimeMs * _rate / 1000);
        // Only the first Set jumps straight to the target time; later changes glide.
        if (_delay == 0) _delay = _target;

        _feedback = (float)(s.Feedback / 100);
        _level = (float)(s.Level / 100);
        _pingPong = s.PingPong;
        // One pole low-pass in the repeats, higher cut frequency gives a smaller coefficient and
        // brighter repeats.
        _damp = (float)Math.Exp(-2 * Math.PI * s.HighCutHz / _rate);
    }

    public void Clear()
    {
        Array.Clear(_left);
        Array.Clear(_right);
        _lpLeft = _lpRight = 0;
    }

    /// <summary>
    /// Adds the wet signal to <paramref name="stereo"/> in place. The dry signal is deliberately not
    /// added here: the engine sums the dry and wet mix further down the chain using the global balance.
    /// </summary>
    public void Process(ReadOnlySpan<float> mono, Span<float> stereo, bool on)
    {
        if (!on) { _wasOn = false; return; }
        // Clears the lines when switched back on so the old tail does not come back.
        if (!_wasOn) Clear();
        _wasOn = true;

        int size = _left.Length;

        for (int i = 0; i < mono.Length; i++)
        {
            // About 2000 samples for the time constant, so a change in time slides over tens of
            // milliseconds.
            _delay += (_target - _delay) * 5e-4f; // glide towards the new time

            float outLeft = Read(_left, _delay);
            float outRight = Read(_right, _delay);

            _lpLeft = _damp * _lpLeft + (1 - _damp) * outLeft;
            _lpRight = _damp * _lpRight + (1 - _damp) * outRight;
            if (Math.Abs(_lpLeft) < 1e-20f) _lpLeft = 0;
            if (Math.Abs(_lpRight) < 1e-20f) _lpRight = 0;

            if (_pingPong)
            {
                // Ping-pong crosses the feedback: new input enters left only and each side feeds
                // the other, so repeats alternate.
                _left[_write] = mono[i] + _lpRight * _feedback;
                _right[_write] = _lpLeft * _feedback;
            }
            else
            {
                _left[_write] = mono[i] + _lpLeft * _feedback;
                // Without ping-pong the right line copies the left and the output is the same on
                // both sides.
                _right[_write] = _left[_write];
            }

            stereo[2 * i] += outLeft * _level;
            stereo[2 * i + 1] += (_pingPong ? outRight : outLeft) * _level;

            if (++_write == size) _write = 0;
        }
    }

    private float Read(float[] line, float delay)
    {
        // Float position; with a 1.6 s line at high rates the fraction loses precision.
        float pos = _write - delay;
        int size = line.Length;
        if (pos < 0) pos += size;

        int a = (int)pos;
        float frac = pos - a;
        int b = a + 1 == size ? 0 : a + 1;

        return line[a] + (line[b] - line[a]) * frac;
    }
}
