namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Two more voices singing the same part, detuned a little and delayed a fraction of
/// a second behind the lead.
/// </summary>
public sealed class Doubler
{
    private readonly int _rate;
    private readonly PitchShifter _up, _down;
    private readonly float[] _line;
    private int _write;
    private int _delayA, _delayB;
    private float _aLeft, _aRight, _bLeft, _bRight;
    private double _ratioUp = 1, _ratioDown = 1;

    public Doubler(int sampleRate)
    {
        _rate = sampleRate;

        // Each copy has its own shifter since the two move in opposite directions by the same
        // cents.
        _up = new PitchShifter(sampleRate, 20);
        _down = new PitchShifter(sampleRate, 20);
        // 60 ms of line; delays are clamped to fit, so copy B at 1.37 times the delay reaches the
        // limit first.
        _line = new float[(int)(sampleRate * 0.060) + 2];
    }

    public void Set(DoublerSettings s)
    {
        // Cents to ratio, so 10 cents gives about 1.0058 up and 0.9943 down.
        _ratioUp = Math.Pow(2, s.DetuneCents / 1200d);
        _ratioDown = 1 / _ratioUp;

        _delayA = Math.Clamp((int)(s.DelayMs * _rate / 1000), 1, _line.Length - 1);
        // The 1.37 factor keeps the two copies from landing on the same delay.
        _delayB = Math.Clamp((int)(s.DelayMs * 1.37 * _rate / 1000), 1, _line.Length - 1);

        // about three dB down for each copy, since two copies of a part sitting at full level is
        // considerably louder than one.
        float level = (float)(s.Level / 100) * 0.7f;

        // at zero width both copies sit in the centre; at full width each copy goes to one side.
        double angle = (1 - s.Width / 100) * Math.PI / 4;
        // Constant power pan: at zero width the angle is pi/4 and both sides get about 0.707 of
        // level.
        _aLeft = level * (float)Math.Cos(angle);
        _aRight = level * (float)Math.Sin(angle);
        // Copy B is the mirror image of copy A, so the two copies sit opposite each other.
        _bLeft = _aRight;
        _bRight = _aLeft;
    }

    public void Reset()
    {
        _up.Reset();
        _down.Reset();
        Array.Clear(_line);
    }

    public void Process(ReadOnlySpan<float> mono, Span<float> stereo)
    {
        int size = _line.Length;

        for (int i = 0; i < mono.Length; i++)
        {
            _line[_write] = mono[i];

            // Whole-sample delays, so no interpolation is needed; the pitch shifters do the
            // detune.
            int a = _write - _delayA;
            int b = _write - _delayB;
            if (a < 0) a += size;
            if (b < 0) b += size;

            float up = _up.Process(_line[a], _ratioUp);
            float down = _down.Process(_line[b], _ratioDown);

            stereo[2 * i] += up * _aLeft + down * _bLeft;
            stereo[2 * i + 1] += up * _aRight + down * _bRight;

            if (++_write == size) _write = 0;
        }
    }
}
