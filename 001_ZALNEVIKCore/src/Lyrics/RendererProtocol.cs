using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALNEVIK.Core.Lyrics;

public static class LiveLyricsModes
{
    public const string Off = "Off", Pc = "Pc", All = "All";
    /// <summary>True when the renderer should show in the current conditions.
    /// Hidden from direct capture even when a mode is on.</summary>
    public static bool AppliesTo(string mode, bool pcScreen, bool capture = false) =>
        !capture && (mode == All || (mode == Pc && pcScreen));
    /// <summary>
    /// Order of the choices offered for the mode setting.
    /// </summary>
    public static readonly IReadOnlyList<string> Modes = [Off, Pc, All];
}

/// <summary>Five fixed duet color slots.</summary>
public static class DuetColors
{
    /// <summary>Color slot for a voice count: 1, 2, 4 and 8 voices have their own slot,
    /// any other positive count the last one; -1 when there are no voices.</summary>
    public static int Slot(int voices)
        => voices switch { <= 0 => -1, 1 => 0, 2 => 1, 4 => 2, 8 => 3, _ => 4 };
    public static readonly IReadOnlyList<string> Defaults =
        ["#4A90E2", "#D9579B", "#8BC34A", "#9C7CE8", "#FF7A59"];
    /// <summary>
    /// Always returns five entries: each slot keeps its cleaned caller color when present,
    /// otherwise its default, and extra caller entries are ignored.
    /// </summary>
    public static string[] Normalize(IReadOnlyList<string>? colors) =>
        Defaults.Select((d, i) => StageColors.Clean(colors?.ElementAtOrDefault(i)) ?? d).ToArray();
}

/// <summary>Picker for the overlay backdrop: black first, then the highlight colors,
/// then the pastels; the chosen color decides the glyphs' contrast.</summary>
public static class BackgroundColors
{
    public const string Default = "#000000";
    public static readonly IReadOnlyList<(string Hex, string Name)> All =
    [
        (Default, "Nero"),
        .. HighlightColors.All,
        ("#FED7AA", "Arancio pastello"), ("#FEF08A", "Giallo pastello"),
        ("#BBF7D0", "Verde pastello"), ("#BAE6FD", "Azzurro pastello"),
        ("#E9D5FF", "Viola pastello"), ("#FECACA", "Rosso pastello"),
    ];

    /// <summary>Gamma-corrected luminance above 0.3: true when white glyphs would be
    /// unreadable and the dark drawing applies.</summary>
    public static bool NeedsDarkText(string hex)
    {
        // Relative luminance per channel: values at or below 0.03928 are scaled linearly by
        // 1/12.92, the rest use the 2.4-power curve, so each channel maps from 0..255 onto 0..1.
        double Channel(int c) { var x = c / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
        // Expects six hex digits with an optional leading '#'; the bits are then read as 0xRRGGBB,
        // and a non-hex string throws FormatException.
        var v = Convert.ToInt32(hex.TrimStart('#'), 16);
        // Weights sum to 1, so white gives 1.0 and black 0; pure green gives 0.7152 and needs dark
        // text, pure red gives 0.2126 and does not.
        return 0.2126 * Channel((v >> 16) & 255) + 0.7152 * Channel((v >> 8) & 255) + 0.0722 * Channel(v & 255) > 0.3;
    }
}
