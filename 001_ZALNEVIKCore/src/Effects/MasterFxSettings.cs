using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALNEVIK.Core.Effects;

/// <summary>
/// The output chain: a graphic EQ and a basic compressor on the music bus.
/// </summary>
public sealed class MasterFxSettings
{
    public MasterEqSettings Eq { get; set; } = new();
    public MasterCompressorSettings Compressor { get; set; } = new();

    /// <summary>Whether the chain does anything; the player bypasses it when it does not (zero cost otherwise).</summary>
    [JsonIgnore]
    public bool IsActive => Eq.IsActive || Compressor.On;

    public MasterFxSettings Clone()
    {
        // The JSON round trip gives a deep copy, so the clone does not share the Bands array or
        // the sub-objects. Only serialized properties are copied; the JsonIgnore ones are derived
        // anyway.
        var json = JsonSerializer.Serialize(this, Json);
        return JsonSerializer.Deserialize<MasterFxSettings>(json, Json)!;
    }

    /// <summary>
    /// Compared as serialized text. Both sides use the same type and options, so equal values
    /// produce identical strings.
    /// </summary>
    public bool SameAs(MasterFxSettings other) =>
        JsonSerializer.Serialize(this, Json) == JsonSerializer.Serialize(other, Json);

    /// <summary>Clamp to the ranges of the controls.</summary>
    public MasterFxSettings Normalize()
    {
        // Null sub-objects from JSON are replaced with defaults before clamping.
        Eq ??= new MasterEqSettings();
        Compressor ??= new MasterCompressorSettings();
        var e = Eq;
        // Bands always becomes a new array of exactly BandCount entries. Extra entries are dropped
        // and missing or null ones become 0 dB.
        var bands = new double[MasterEqSettings.BandCount];
        for (var i = 0; i < bands.Length; i++)
            bands[i] = (e.Bands is { } b && i < b.Length) ? Clamp(b[i], -MasterEqSettings.MaxDb, MasterEqSettings.MaxDb) : 0;
        e.Bands = bands;
        // The range floor is also the off value, so clamping low turns the cut off instead of
        // failing.
        e.LowCutHz = Clamp(e.LowCutHz, MasterEqSettings.LowCutOff, MasterEqSettings.LowCutMax);
        e.HighCutHz = Clamp(e.HighCutHz, MasterEqSettings.HighCutMin, MasterEqSettings.HighCutOff);
        // Matches the −12 to +6 dB range documented on LevelDb.
        e.LevelDb = Clamp(e.LevelDb, -12, 6);
        var c = Compressor;
        c.ThresholdDb = Clamp(c.ThresholdDb, -40, 0);
        // The floor of 1 is what keeps the compressor's slope from going negative.
        c.Ratio = Clamp(c.Ratio, 1, 10);
        c.AttackMs = Clamp(c.AttackMs, 1, 200);
        c.ReleaseMs = Clamp(c.ReleaseMs, 20, 2000);
        c.KneeDb = Clamp(c.KneeDb, 0, 12);
        c.MakeupDb = Clamp(c.MakeupDb, 0, 18);
        return this;
    }

    // A NaN or infinity read from JSON would otherwise ride through to the biquad.
    private static double Clamp(double v, double min, double max) =>
        double.IsFinite(v) ? Math.Clamp(v, min, max) : min;

    /// <summary>
    /// Default options, shared by Clone and SameAs so the two stay consistent.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();
}

/// <summary>
/// A 10-band graphic EQ, everything in dB. The bands and cuts shape the
/// music bus; <see cref="LevelDb"/> sets the output level.
/// </summary>
public sealed class MasterEqSettings
{
    public const int BandCount = 10;
    public const double MaxDb = 12;       // band sliders ±12 dB

    // Subsonic/ultrasonic filter cut-offs
    public const double LowCutOff = 20;
    public const double LowCutMax = 300;
    public const double HighCutOff = 20000;
    public const double HighCutMin = 2000;

    /// <summary>The ISO octave bank centres, for the band sliders.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<double> Frequencies =
        [31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];

    /// <summary>Whether the EQ is enabled — off, the chain costs nothing.</summary>
    public bool On { get; set; } = true;

    /// <summary>Gain per band, dB, indexed as <see cref="Frequencies"/>; 0 = flat.</summary>
    public double[] Bands { get; set; } = new double[BandCount];

    /// <summary>Optional low-cut (highpass); values at the bottom of the range mean off.</summary>
    public double LowCutHz { get; set; } = LowCutOff;

    /// <summary>Optional high-cut (lowpass); values at the top of the range mean off.</summary>
    public double HighCutHz { get; set; } = HighCutOff;

    /// <summary>Output level, dB, between −12 and +6.</summary>
    public double LevelDb { get; set; }

    /// <summary>
    /// Derived from the other properties, so it is not serialized. A non-zero level alone makes the
    /// EQ active.
    /// </summary>
    [JsonIgnore]
    public bool IsFlat =>
        Bands.All(b => b == 0) && LowCutHz <= LowCutOff && HighCutHz >= HighCutOff && LevelDb == 0; // the level knob counts

    /// <summary>Whether the chain has anything to apply *now* (on and not flat).</summary>
    [JsonIgnore]
    public bool IsActive => On && !IsFlat;

    public MasterEqSettings() { }
}

/// <summary>
/// The bus compressor: a feed-forward downward compressor on the music sum, with
/// an output makeup gain. The detector is one per bus, so the stereo image does
/// not wander.
/// </summary>
public sealed class MasterCompressorSettings
{
    /// <summary>Whether the compressor is enabled — off, the chain costs nothing.</summary>
    public bool On { get; set; }

    /// <summary>Level above which it starts to squeeze, dB (against the bus level).</summary>
    public double ThresholdDb { get; set; } = -18;

    /// <summary>Input dB per output dB above the threshold: 2.5 is the default; 10 squeezes hard.</summary>
    public double Ratio { get; set; } = 2.5;

    /// <summary>How fast it closes, ms — the faster, the more it bites.</summary>
    public double AttackMs { get; set; } = 20;

    /// <summary>How fast it lets go, ms — the slower, the steadier.</summary>
    public double ReleaseMs { get; set; } = 250;

    /// <summary>Width of the knee around the threshold, dB (0 = hard).</summary>
    public double KneeDb { get; set; } = 6;

    /// <summary>Output gain after the squeeze, dB.</summary>
    public double MakeupDb { get; set; }
}

/// <summary>A named master chain (JSON: Name + Settings).</summary>
public sealed class MasterFxPreset
{
    /// <summary>
    /// The empty-string default avoids a null name after deserializing JSON without one.
    /// </summary>
    public string Name { get; set; } = "";
    public MasterFxSettings Settings { get; set; } = new();
}
