/*
 * Runs mono audio through one second-order filter: one of the six public setters turns a shape,
 * corner frequency, Q and gain into five coefficients normalised by a0, and Process then filters
 * samples with them while carrying two state values from call to call. The setters leave the state
 * untouched, so a filter can be retuned between blocks without a click from a cleared state.
 */
namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Direct form I biquad with the RBJ audio EQ cookbook coefficients.
/// </summary>
/// <remarks>
/// The state is mono, so a stereo pair needs one of these per channel. Poles sitting near the
/// unit circle denormalise, and a denormal is orders of magnitude slower on x86, so the state is
/// flushed below <c>1e-20</c>.
/// </remarks>
public sealed class Biquad
{
    /// <summary>
    /// With b0 at 1 and the rest at 0 an unconfigured filter gives y = x and its state stays zero,
    /// so it passes audio unchanged.
    /// </summary>
    float _b0 = 1, _b1, _b2, _a1, _a2;
    float _z1, _z2;

    public void HighPass(double rate, double freq, double q = 0.7071)
        => Set(rate, freq, q, Kind.HighPass, 0);

    public void LowPass(double rate, double freq, double q = 0.7071)
        => Set(rate, freq, q, Kind.LowPass, 0);

    public void BandPass(double rate, double freq, double q)
        => Set(rate, freq, q, Kind.BandPass, 0);

    public void Peak(double rate, double freq, double q, double gainDb)
        => Set(rate, freq, q, Kind.Peak, gainDb);

    public void LowShelf(double rate, double freq, double gainDb)
        => Set(rate, freq, 0.7071, Kind.LowShelf, gainDb);

    public void HighShelf(double rate, double freq, double gainDb)
        => Set(rate, freq, 0.7071, Kind.HighShelf, gainDb);

    /// <summary>
    /// Clears only the state; the current coefficients stay in force.
    /// </summary>
    public void Reset() => _z1 = _z2 = 0f;

    public float Process(float x)
    {
        // The output is computed first because both state updates feed it back through a1 and a2.
        float y = _b0 * x + _z1;
        _z1 = _b1 * x - _a1 * y + _z2;
        _z2 = _b2 * x - _a2 * y;

        if (Math.Abs(_z1) < 1e-20f) _z1 = 0f;
        if (Math.Abs(_z2) < 1e-20f) _z2 = 0f;

        return y;
    }

    public void Process(Span<float> samples)
    {
        for (int i = 0; i < samples.Length; i++)
            samples[i] = Process(samples[i]);
    }

    private void Set(double rate, double freq, double q, Kind kind, double gainDb)
    {
        // The corner is kept between 1 Hz and just under Nyquist, so at 48 kHz it tops out at
        // 23520 Hz, keeping sin(w) positive and alpha above zero.
        freq = Math.Clamp(freq, 1, rate * 0.49);

        double w = 2 * Math.PI * freq / rate;
        double cos = Math.Cos(w);
        double alpha = Math.Sin(w) / (2 * q);
        // This is the square root of the linear gain, so +6 dB gives a of about 1.41; only the
        // peak and shelf shapes read it.
        double a = Math.Pow(10, gainDb / 40);

        double b0, b1, b2, a0, a1, a2;

        switch (kind)
        {
            case Kind.HighPass:
                b0 = (1 + cos) / 2; b1 = -(1 + cos); b2 = (1 + cos) / 2;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
                break;
            case Kind.LowPass:
                b0 = (1 - cos) / 2; b1 = 1 - cos; b2 = (1 - cos) / 2;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
                break;
            case Kind.BandPass:
                b0 = alpha; b1 = 0; b2 = -alpha;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
                break;
            case Kind.Peak:
                b0 = 1 + alpha * a; b1 = -2 * cos; b2 = 1 - alpha * a;
                a0 = 1 + alpha / a; a1 = -2 * cos; a2 = 1 - alpha / a;
                break;
            case Kind.LowShelf:
            {
                double sq = 2 * Math.Sqrt(a) * alpha;
                b0 = a * ((a + 1) - (a - 1) * cos + sq);
                b1 = 2 * a * ((a - 1) - (a + 1) * cos);
                b2 = a * ((a + 1) - (a - 1) * cos - sq);
                a0 = (a + 1) + (a - 1) * cos + sq;
                a1 = -2 * ((a - 1) + (a + 1) * cos);
                a2 = (a + 1) + (a - 1) * cos - sq;
                break;
            }
            // Every other kind reaching here is the high shelf, the mirror of the low shelf above
            // with the signs of the cos terms flipped.
            default:
            {
                double sq = 2 * Math.Sqrt(a) * alpha;
                b0 = a * ((a + 1) + (a - 1) * cos + sq);
                b1 = -2 * a * ((a - 1) + (a + 1) * cos);
                b2 = a * ((a + 1) + (a - 1) * cos - sq);
                a0 = (a + 1) - (a - 1) * cos + sq;
                a1 = 2 * ((a - 1) - (a + 1) * cos);
                a2 = (a + 1) - (a - 1) * cos - sq;
                break;
            }
        }

        // Dividing by a0 here lets Process leave a0 out; the coefficients are narrowed to float
        // only after the division.
        _b0 = (float)(b0 / a0); _b1 = (float)(b1 / a0); _b2 = (float)(b2 / a0);
        _a1 = (float)(a1 / a0); _a2 = (float)(a2 / a0);
    }

    enum Kind { HighPass, LowPass, BandPass, Peak, LowShelf, HighShelf }
}
