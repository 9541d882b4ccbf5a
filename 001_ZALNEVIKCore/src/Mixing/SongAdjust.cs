using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Core.Mixing;

/// <summary>
/// The two settings a single song can be given on its own — the tempo and the volume the
/// recording is heard at — and their limits. The physical controls send increments, and the
/// drawn bar rounds to the same steps, so what the list says is always what was chosen.
/// </summary>
public static class SongAdjust
{
    /// <summary>Twenty percent either way: playing a song faster than that is not making it easier, it is a different song.</summary>
    public const int MaxTempo = 20;

    /// <summary>What the slider and the encoders change by, percent each way.</summary>
    public const int TempoStep = 2;

    /// <summary>Away from a take's natural level: a little more loud, or below it — and never into silence.</summary>
    public const int MinGainDb = -12;
    public const int MaxGainDb = 6;

    /// <summary>Whole steps of two percent either way, rounded half away from zero: the value is what the bar showed.</summary>
    public static int ClampTempo ( int percent )
    {
        // The range is clamped before rounding so the result stays within ±20: 7 becomes 8, −5
        // becomes −6, 25 becomes 20.
        percent = Math.Clamp( percent, -MaxTempo, MaxTempo );
        return (int) Math.Round( percent / 2.0, MidpointRounding.AwayFromZero ) * 2;
    }

    /// <summary>How fast the take is played, as the decoder is asked for it; <c>1.0</c> is at its own tempo.</summary>
    public static double TempoRatio ( int percent ) => 1 + ClampTempo( percent ) / 100.0;

    public static int ClampGain ( int db ) => Math.Clamp( db, MinGainDb, MaxGainDb );

    /// <summary>What the recording is multiplied by — the mixer works in this.</summary>
    public static float GainLinear ( int db ) => (float) Math.Pow( 10, ClampGain( db ) / 20.0 );

    /// <summary>How the settings are printed in the songs list. 0 goes out without the sign.</summary>
    public static string TempoText ( int percent )
    {
        percent = ClampTempo( percent );
        // The minus sign is the typographic one, not a hyphen, to match the plus sign's width in
        // the list.
        return percent == 0 ? "0" : percent > 0 ? $"+{percent}%" : $"−{-percent}%";
    }

    public static string GainText ( int db )
    {
        db = ClampGain( db );
        return db == 0 ? "0" : db > 0 ? $"+{db} dB" : $"−{-db} dB";
    }
}
