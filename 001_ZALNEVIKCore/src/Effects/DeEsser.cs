namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Split sibilance: the sidechain is a high pass at the chosen frequency, and when it runs hot
/// a high shelf pulls back only the top of the band.
/// </summary>
/// <remarks>
/// It adapts every block rather than every sample, and the shelf is only retuned when its
/// rounded value changes.
/// </remarks>
public sealed class DeEsser
{
    const int Step = 32;

    readonly int _rate;
    readonly Biquad _sidechain, _shelf;
    readonly float _attack, _release;

    double _threshold;
    double _freq;
    float _env;
    double _appliedDb = double.NaN;

    public DeEsser(int rate)
    {
        _rate = rate;
        _sidechain = new Biquad();
        _shelf = new Biquad();
        _attack = Dsp.Coefficient(0.5, rate);
        _release = Dsp.Coefficient(60, rate);
        _threshold = -30;
    }

    public void Set(DeEsserSettings s)
    {
        // Retunes the sidechain only when the frequency changes, and NaN forces the shelf to be
        // rebuilt for it.
        if (s.FrequencyHz != _freq)
        {
            _sidechain.HighPass(_rate, s.FrequencyHz);
            _appliedDb = double.NaN;
        }
        _freq = s.FrequencyHz;
        // Higher amount lowers the threshold so more sibilance is caught, e.g. amount 40 gives -24
        // dB.
        _threshold = -10 - 0.35 * s.Amount; // amount 0..100 -> -10..-45 dB
    }

    public void Process(Span<float> x)
    {
        for (int pos = 0; pos < x.Length; pos += Step)
        {
            Span<float> block = x.Slice(pos, Math.Min(Step, x.Length - pos));

            // The envelope runs over the whole block first, so the shelf setting covers the block
            // that caused it.
            foreach (float raw in block)
            {
                float sidechain = Math.Abs(_sidechain.Process(raw));
                _env = sidechain > _env ? _attack * _env + (1 - _attack) * sidechain : _release * _env + (1 - _release) * sidechain;
            }

            // attenuation in dB, rounded to a quarter dB
            double overDb = Dsp.GainToDb(_env) - _threshold;
            // Three quarters of a dB cut per dB over, capped at 15 dB, e.g. 8 dB over gives -6 dB.
            double wantedDb = overDb > 0 ? -Math.Min(15, overDb * 0.75) : 0;
            wantedDb = Math.Round(wantedDb * 4) / 4;

            if (wantedDb != _appliedDb)
            {
                // The shelf corner sits 20% below the sidechain frequency, so the cut reaches
                // slightly under the detected band.
                _shelf.HighShelf(_rate, _freq * 0.8, wantedDb);
                _appliedDb = wantedDb;
            }

            _shelf.Process(block);
        }
    }
}
