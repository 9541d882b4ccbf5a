namespace ZALNEVIK.Core.Effects;

/// <summary>
/// A small room after the Schroeder–Moorer pattern: pre-delay and low cut on the send, four
/// damped feedback combs and two all-passes per side, the right side a few samples longer for
/// width. Like <see cref="Echo"/> it adds only the wet signal.
/// </summary>
public sealed class Reverb
{
    static readonly int[] CombTunings = [1116, 1277, 1422, 1557];
    static readonly int[] AllPassTunings = [556, 441];
    const int StereoSpread = 23;

    readonly int _rate;
    readonly float[] _preDelay;
    readonly Biquad _lowCut = new();
    readonly Comb[] _combsLeft, _combsRight;
    readonly AllPass[] _allPassLeft, _allPassRight;
    int _write, _delay;
    float _wet1, _wet2;
    bool _wasOn;

    public Reverb(int rate)
    {
        _rate = rate;
        _preDelay = new float[(int)(rate * ReverbSettings.MaxPreDelayMs / 1000) + 1];
        // The tunings are in samples at 44.1 kHz.
        double scale = rate / 44100d;
        _combsLeft = [.. CombTunings.Select(t => new Comb((int)(t * scale)))];
        _combsRight = [.. CombTunings.Select(t => new Comb((int)((t + StereoSpread) * scale)))];
        _allPassLeft = [.. AllPassTunings.Select(t => new AllPass((int)(t * scale)))];
        _allPassRight = [.. AllPassTunings.Select(t => new AllPass((int)((t + StereoSpread) * scale)))];
    }

    public void Set(ReverbSettings s)
    {
        _delay = Math.Clamp((int)(s.PreDelayMs * _rate / 1000), 0, _preDelay.Length - 1);
        _lowCut.HighPass(_rate, s.LowCutHz);
        // A bigger room rings longer; more damping darkens the tail faster.
        float feedback = (float)(0.7 + 0.28 * s.Size / 100);
        float damp = (float)(0.4 * s.Damping / 100);
        foreach (var c in _combsLeft.Concat(_combsRight)) { c.Feedback = feedback; c.Damp = damp; }
        // The four combs ring up to several times their input, so their sum is taken down.
        float wet = (float)(s.Level / 100) * 0.1f;
        double width = s.Width / 100;
        _wet1 = wet * (float)(width / 2 + 0.5);
        _wet2 = wet * (float)((1 - width) / 2);
    }

    public void Clear()
    {
        Array.Clear(_preDelay);
        _lowCut.Reset();
        foreach (var c in _combsLeft.Concat(_combsRight)) c.Clear();
        foreach (var a in _allPassLeft.Concat(_allPassRight)) a.Clear();
    }

    /// <summary>Adds the wet signal to <paramref name="stereo"/> in place.</summary>
    public void Process(ReadOnlySpan<float> mono, Span<float> stereo, bool on)
    {
        if (!on) { _wasOn = false; return; }
        // Cleared when switched back on, so the old tail does not come back.
        if (!_wasOn) Clear();
        _wasOn = true;

        int size = _preDelay.Length;
        for (int i = 0; i < mono.Length; i++)
        {
            _preDelay[_write] = mono[i];
            int read = _write - _delay;
            if (read < 0) read += size;
            float input = _lowCut.Process(_preDelay[read]);
            if (++_write == size) _write = 0;

            float left = 0, right = 0;
            foreach (var c in _combsLeft) left += c.Process(input);
            foreach (var c in _combsRight) right += c.Process(input);
            foreach (var a in _allPassLeft) left = a.Process(left);
            foreach (var a in _allPassRight) right = a.Process(right);

            stereo[2 * i] += left * _wet1 + right * _wet2;
            stereo[2 * i + 1] += right * _wet1 + left * _wet2;
        }
    }

    /// <summary>Feedback comb with a one-pole low-pass in the loop.</summary>
    sealed class Comb(int length)
    {
        readonly float[] _line = new float[Math.Max(1, length)];
        int _pos;
        float _store;
        public float Feedback, Damp;

        public float Process(float x)
        {
            float y = _line[_pos];
            _store = y * (1 - Damp) + _store * Damp;
            // Flushed so a dying tail does not go denormal.
            if (Math.Abs(_store) < 1e-20f) _store = 0;
            _line[_pos] = x + _store * Feedback;
            if (++_pos == _line.Length) _pos = 0;
            return y;
        }

        public void Clear() { Array.Clear(_line); _store = 0; }
    }

    sealed class AllPass(int length)
    {
        readonly float[] _line = new float[Math.Max(1, length)];
        int _pos;

        public float Process(float x)
        {
            float delayed = _line[_pos];
            _line[_pos] = x + delayed * 0.5f;
            if (++_pos == _line.Length) _pos = 0;
            return delayed - x;
        }

        public void Clear() => Array.Clear(_line);
    }
}
