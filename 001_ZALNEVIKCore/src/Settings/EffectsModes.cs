/*
 * Names the three effect levels as strings; All holds them cheapest first so unknown values can be
 * rejected.
 */
namespace ZALNEVIK.Core.Settings;

/// <summary>Effektstufen. Am billigsten zuerst.</summary>
public static class EffectsModes {
    public const string Off = "Off";
    public const string Simple = "Simple";
    public const string Full = "Full";
    public static readonly IReadOnlyList<string> All = [Off, Simple, Full];
}
