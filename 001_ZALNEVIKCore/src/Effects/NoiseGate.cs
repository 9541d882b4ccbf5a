namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Near instant attack, a fifty millisecond hold, and four decibels of hysteresis between
/// open and close.
/// </summary>
/// <remarks>
/// The detector follows a smoothed envelope (1 ms attack, 30 ms release) rather than the raw
/// samples, and the hold only counts down while that envelope is below the close threshold, so a
/// level hovering around the threshold does not chatter.
/// </remarks>
public sealed class NoiseGate
{
    readonly int _rate;
    readonly float _envAttack, _envRelease, _openCoef;
    float _closeCoef;
    readonly int _holdFrames;
    float _openAt, _closeAt;

    float _env;
    float _gain;
    int _hold;

    public NoiseGate(int rate)
    {
        _rate = rate;

        // smooths the level detector without which warble is inherent to any threshold gate.
        _envAttack = Dsp.Coefficient(1, rate);
        _envRelease = Dsp.Coefficient(30, rate);

        // near instant attack, so no words are lost.
        _openCoef = Dsp.Coefficient(1, rate);
        // Hold in samples; integer division, so 44100 gives 2205.
        _holdFrames = rate / 20; // 50 ms

        // Default release until Set supplies one; -55 dB threshold with the close threshold 4 dB
        // lower.
        _closeCoef = Dsp.Coefficient(200, rate);
        _openAt = Dsp.DbToGain(-55);
        _closeAt = Dsp.DbToGain(-55 - 4);
    }

    public bool IsOpen { get; private set; }

    public void Set(GateSettings s)
    {
        _openAt = Dsp.DbToGain(s.ThresholdDb);

        // four decibels of hysteresis between open and close, so a level hovering at the
        // threshold cannot chatter.
        _closeAt = Dsp.DbToGain(s.ThresholdDb - 4);

        // A third of the release as time constant, so the gain is close to silence after about the
        // full release time.
        _closeCoef = Dsp.Coefficient(s.ReleaseMs / 3, _rate);
    }

    public void Process(Span<float> x)
    {
        for (int i = 0; i < x.Length; i++)
        {
            float level = Math.Abs(x[i]);
            _env = level > _env ? _envAttack * _env + (1 - _envAttack) * level : _envRelease * _env + (1 - _envRelease) * level;

            if (_env >= _openAt)
            {
                IsOpen = true;
                _hold = _holdFrames;
            }
            else if (_env < _closeAt && _hold > 0 && --_hold == 0)
            {
                IsOpen = false;
            }

            float target = IsOpen ? 1 : 0;
            float coefficient = target > _gain ? _openCoef : _closeCoef;

            _gain = coefficient * _gain + (1 - coefficient) * target;

            // Flushes the falling gain to exact zero so it neither goes denormal nor leaves noise
            // at -100 dB.
            if (_gain < 1e-5f) _gain = 0;
            x[i] *= _gain;
        }
    }
}
