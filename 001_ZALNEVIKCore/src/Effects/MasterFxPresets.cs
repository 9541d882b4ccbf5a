using System;
using System.Linq;

namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Built-in output-chain presets; the localized display names are looked up by id.
/// </summary>
public static class MasterFxPresets
{
    /// <summary>
    /// The stored id. The display name comes from NameOf and is never saved.
    /// </summary>
    public const string Flat = "flat";

    /// <summary>
    /// EQ-only settings: the compressor keeps its default of off, and an omitted low-cut stays at
    /// the off value.
    /// </summary>
    private static MasterFxSettings Eq(double[] bands, double lowCut = MasterEqSettings.LowCutOff) =>
        new() { Eq = new MasterEqSettings { Bands = bands, LowCutHz = lowCut } };

    /// <summary>
    /// An unknown id returns null (the default of a reference record).
    /// </summary>
    public static BuiltInMasterPreset Find(string id) => BuiltIn.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// An unknown id is shown as the id itself, so a custom or stale id still has a label.
    /// </summary>
    public static string NameOf(string id) => id switch
    {
        Flat       => I18n.L.T("Piatto (nessun effetto)"),          // flat (no effect)
        "loudness" => I18n.L.T("Loudness (volume basso)"),          // reinforce the lows and the highs: loud at low volume
        "bass"     => I18n.L.T("Più bassi"),                        // more lows
        "boomy-room" => I18n.L.T("Sala che rimbomba"),              // boomy room
        "clear"    => I18n.L.T("Più chiarezza"),                    // more clarity
        "soft-highs" => I18n.L.T("Acuti più morbidi"),              // softer highs
        "even"     => I18n.L.T("Volume costante"),                  // even out the volume jumps
        "party"    => I18n.L.T("Festa"),                            // a party chain
        _          => id,
    };

    /// <summary>
    /// Each entry builds its settings inside a lambda, so every Create returns new objects and
    /// editing one result never changes a preset.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<BuiltInMasterPreset> BuiltIn =
    [
        new("flat", () => new MasterFxSettings()),
        // Fletcher–Munson: at low volume the ears lose lows and highs, so a
        // curve boosting the lows and the highs keeps the punch at low volume.
        new("loudness", () => Eq([5, 4, 2, 0, 0, 0, 0, 1, 3, 3])),
        new("bass", () => Eq([3, 5, 3, 1, 0, 0, 0, 0, 0, 0])),
        new("boomy-room", () => Eq([0, -2, -4, -3, -1, 0, 0, 0, 0, 0], lowCut: 40)),
        new("clear", () => Eq([0, 0, 0, -2, -1, 0, 2, 3, 2, 0])),
        new("soft-highs", () => Eq([0, 0, 0, 0, 0, 0, 0, -2, -4, -5])),
        // Compressor only: evens out the volume jumps.
        new("even", () => new MasterFxSettings
        {
            Compressor = new MasterCompressorSettings { On = true, ThresholdDb = -20, Ratio = 3,
                AttackMs = 15, ReleaseMs = 300, KneeDb = 6, MakeupDb = 4 },
        }),
        // The party EQ curve (+4 LF, +2 HF) with a gentle compressor.
        new("party", () =>
        {
            // Starts from the EQ helper, then attaches a compressor that is switched on.
            var settings = Eq([4, 3, 1, 0, 0, 0, 0, 1, 2, 2]);
            settings.Compressor = new MasterCompressorSettings { On = true, ThresholdDb = -16, Ratio = 2.5,
                AttackMs = 20, ReleaseMs = 250, KneeDb = 6, MakeupDb = 3 };
            return settings;
        }),
    ];
}

/// <summary>A built-in chain, as a <c>record</c> for value equality.</summary>
/// <param name="Id">Stable id, the key of <see cref="MasterFxPresets.NameOf"/>.</param>
/// <param name="Create">Builds a fresh chain for each call — no state shared across presets or applies.</param>
public sealed record BuiltInMasterPreset(string Id, Func<MasterFxSettings> Create)
{
    /// <summary>The localized display name — never stored (the id is).</summary>
    public string Name => MasterFxPresets.NameOf(Id);
}
