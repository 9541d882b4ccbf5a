namespace ZALNEVIK.Core.Mixing;

/// <summary>
/// The small sums of a mix: the level of a fade at a point of its course, and when the stage
/// hands over to the incoming song.
/// </summary>
public static class MixMath
{
    /// <summary>
    /// The gain <paramref name="t"/> (0..1) of the way from <paramref name="start"/> to
    /// <paramref name="target"/>. Linear, or equal power: a rise follows a sine and a fall a
    /// cosine, so two decks crossing over keep their summed power (0.707 each half way).
    /// </summary>
    public static float Gain(float start, float target, double t, bool equalPower)
    {
        t = Math.Clamp(t, 0, 1);
        if (!equalPower) return (float)(start + (target - start) * t);
        return target >= start
            ? (float)(start + (target - start) * Math.Sin(t * Math.PI / 2))
            : (float)(target + (start - target) * Math.Cos(t * Math.PI / 2));
    }

    /// <summary>
    /// The song position at which the incoming song takes the stage: <paramref name="leadMs"/>
    /// before its first line, never before its start. Null when it has no first line: the stage
    /// then changes at the end of the mix.
    /// </summary>
    public static long? StageSwitchMs(long? firstLineMs, long leadMs)
        => firstLineMs is { } first ? Math.Max(0, first - leadMs) : null;
}
