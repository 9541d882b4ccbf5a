namespace ZALNEVIK.Core.Effects;

public static class Dsp
{
    public static float DbToGain(double db) => (float)Math.Pow(10, db / 20);

    public static double GainToDb(double gain)
        => gain <= 1e-6 ? -120 : 20 * Math.Log10(gain);

    /// <summary>One pole coefficient, reaching 1 minus 1/e after the time constant.</summary>
    public static float Coefficient(double ms, int rate)
        => ms <= 0 ? 0 : (float)Math.Exp(-1000d / (ms * rate));

    /// <summary>
    /// Gain computation in dB, soft knee quadratic around the threshold.
    /// Returns 0 at or below the knee, slope * (level - threshold + knee/2)^2 / (2 * knee)
    /// in between, slope * (level - threshold) above it.
    /// </summary>
    public static double CompressorReduction(double levelDb, double threshold, double slope, double knee)
    {
        double over = levelDb - threshold;
        // With knee zero the two checks meet at over 0, so the division below is never reached.
        if (over <= -knee / 2) return 0;
        if (over >= knee / 2) return over * slope;
        double x = over + knee / 2;
        return slope * x * x / (2 * knee);
    }
}
