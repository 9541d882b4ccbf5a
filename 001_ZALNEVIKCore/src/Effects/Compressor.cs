namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Feed forward peak compressor with a soft knee, makeup gain, and a reduction meter.
/// </summary>
public sealed class Compressor
{
    readonly int _rate;
    const double Knee = 6; // dB

    float _attack, _release;
    double _threshold, _slope; // slope = 1 - 1/ratio
    float _makeup;
    float _env, _reduction;

    public Compressor(int rate)
    {
        _rate = rate;
        _makeup = 1;
    }

    /// <summary>Last applied gain reduction in dB, always zero or positive.</summary>
    public float ReductionDb => _reduction;

    public void Set(CompressorSettings s)
    {
        _attack = Dsp.Coefficient(s.AttackMs, _rate);
        _release = Dsp.Coefficient(s.ReleaseMs, _rate);
        _threshold = s.ThresholdDb;
        // Ratios below 1 are treated as 1, giving slope zero and no compression.
        _slope = 1 - 1 / Math.Max(1, s.Ratio);
        _makeup = Dsp.DbToGain(s.MakeupDb);
    }

    public void Process(Span<float> x)
    {
        for (int i = 0; i < x.Length; i++)
        {
            float level = Math.Abs(x[i]);
            _env = level > _env ? _attack * _env + (1 - _attack) * level : _release * _env + (1 - _release) * level;

            // Gain is worked out from the envelope of the input, before makeup, so makeup does not
            // move the threshold.
            _reduction = (float)Reduction(Dsp.GainToDb(_env));
            x[i] *= _makeup * Dsp.DbToGain(-_reduction);
        }
    }

    /// <summary>Gain computation in dB for a level already measured, for curve drawing.</summary>
    public double Reduction(double levelDb)
        => Dsp.CompressorReduction(levelDb, _threshold, _slope, Knee);
}
