/*
 * Changes a voice sample by sample, in place: an optional pitch shift, then a character effect
 * chosen by name, blended with the shifted signal by Intensity. Set fixes the pitch ratio, filters
 * and drive, and Process reads them with RobotHz on every call. The oscillator phases persist
 * across buffers, so modulation stays continuous between calls.
 */
using ZALNEVIK.Core.Settings;
namespace ZALNEVIK.Core.Effects;

public sealed class VoiceChanger
{
    readonly int _rate;
    readonly PitchShifter _shifter;
    double _phase, _lfo;
    VoiceChangerSettings _s = new();
    double _ratio = 1;
    readonly Biquad _hp1 = new(), _hp2 = new(), _lp1 = new(), _lp2 = new(), _peak = new();
    float _drive = 1;

    public VoiceChanger(int sampleRate) { _rate = sampleRate; _shifter = new PitchShifter(sampleRate, 30); }

    bool Shifting => _s.Semitones != 0 || _s.Cents != 0;
    /// <summary>
    /// The shifter's delay is only reported when it is in the path.
    /// </summary>
    public double LatencyMs => Shifting ? _shifter.LatencySamples * 1000.0 / _rate : 0;

    public void Set(VoiceChangerSettings s)
    {
        _s = s;
        // For example, 7 semitones and 0 cents gives 2^(7/12), about 1.498, and 12 semitones gives
        // 2.
        _ratio = Math.Pow(2, (s.Semitones + s.Cents / 100.0) / 12);
        (double hp, double lp, double gain, float drive) = s.Character switch
        {
            "radio" => (400, 3500, 3, 3f),
            "telephone" => (300, 3400, 0, 1.5f),
            "megaphone" => (700, 4500, 9, 8f),
            "distortion" => (80, 7000, 0, 20f),
            _ => (20, 20000, 0, 1f)
        };
        // Two biquads are cascaded for a steeper slope; unknown characters get a 20 Hz to 20 kHz
        // band, which barely filters.
        _hp1.HighPass(_rate, hp, 0.7071); _hp2.HighPass(_rate, hp, 0.7071);
        _lp1.LowPass(_rate, lp, 0.7071); _lp2.LowPass(_rate, lp, 0.7071);
        _peak.Peak(_rate, 2000, 1.2, gain);
        _drive = drive;
    }

    public void Reset() => _shifter.Reset();

    public void Process(Span<float> x)
    {
        bool shift = Shifting; string c = _s.Character; float mix = (float)(_s.Intensity / 100.0);
        double carrier = 2 * Math.PI * _s.RobotHz / _rate, alienLfo = 2 * Math.PI * 0.7 / _rate;
        // Dividing by tanh(drive) makes a filtered input of 1 come out at 1 before the 0.7 scale.
        float norm = (float)Math.Tanh(_drive);
        for (int i = 0; i < x.Length; i++)
        {
            float shifted = shift ? _shifter.Process(x[i], _ratio) : x[i], wet;
            switch (c)
            {
                case "robot":
                    _phase += carrier; wet = shifted * (float)Math.Sin(_phase) * 1.5f;
                    break;
                case "alien":
                    _lfo += alienLfo; _phase += carrier * (1 + 0.35 * Math.Sin(_lfo));
                    wet = shifted * (float)Math.Sin(_phase) * 1.5f;
                    break;
                case "radio" or "telephone" or "megaphone" or "distortion":
                    wet = (float)Math.Tanh(_peak.Process(_lp2.Process(_lp1.Process(_hp2.Process(_hp1.Process(shifted))))) * _drive) / norm * 0.7f;
                    break;
                default:
                    wet = shifted;
                    break;
            }
            // Wrapping keeps the phases small for precision; one subtraction suffices while each
            // step stays below 2π.
            if (_phase > 2 * Math.PI) _phase -= 2 * Math.PI;
            if (_lfo > 2 * Math.PI) _lfo -= 2 * Math.PI;
            // Intensity 0 leaves the shifted signal, 100 gives fully wet, and 50 gives an even
            // mix.
            x[i] = shifted + (wet - shifted) * mix;
        }
    }
}
