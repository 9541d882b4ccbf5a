using System.Globalization;

namespace ZALNEVIK.Core.Lyrics;

/// <summary>
/// Stage colours as "#RRGGBB": cleaning typed ones, mixing, HSV for the picker, and the standard
/// colours that follow the background.
/// </summary>
public static class StageColors
{
    /// <summary>"#RRGGBB" in capitals from "#rrggbb" or "rrggbb" (spaces around allowed); null for anything else.</summary>
    public static string? Clean(string? hex)
    {
        var h = hex?.Trim().TrimStart('#');
        return h is { Length: 6 } && int.TryParse(h, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _)
            ? "#" + h.ToUpperInvariant()
            : null;
    }

    /// <summary>Black on a light background, white on a dark one.</summary>
    public static string Ink(string background) =>
        BackgroundColors.NeedsDarkText(background) ? "#000000" : "#FFFFFF";

    /// <summary>The lyrics still to sing: the ink, barely softened.</summary>
    public static string AutoText(string background) => Mix(background, Ink(background), 90);

    /// <summary>Lines already sung: halfway back into the background.</summary>
    public static string AutoSung(string background) => Mix(background, Ink(background), 50);

    /// <summary>The artist under the title: a little softer than the ink.</summary>
    public static string AutoArtist(string background) => Mix(background, Ink(background), 75);

    /// <summary><paramref name="percent"/> % of <paramref name="b"/> over <paramref name="a"/>: 0 gives a, 100 gives b.</summary>
    public static string Mix(string a, string b, int percent)
    {
        int x = Rgb(a), y = Rgb(b);
        int Channel(int shift)
        {
            int ca = (x >> shift) & 255, cb = (y >> shift) & 255;
            return (int)Math.Round(ca + (cb - ca) * Math.Clamp(percent, 0, 100) / 100.0);
        }
        return Hex(Channel(16), Channel(8), Channel(0));
    }

    /// <summary>Hue 0-360, saturation and value 0-1.</summary>
    public static (double H, double S, double V) ToHsv(string hex)
    {
        var v = Rgb(hex);
        double r = ((v >> 16) & 255) / 255.0, g = ((v >> 8) & 255) / 255.0, b = (v & 255) / 255.0;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), d = max - min;
        double h = d == 0 ? 0
            : max == r ? 60 * ((g - b) / d % 6)
            : max == g ? 60 * ((b - r) / d + 2)
            : 60 * ((r - g) / d + 4);
        return (h < 0 ? h + 360 : h, max == 0 ? 0 : d / max, max);
    }

    public static string FromHsv(double h, double s, double v)
    {
        h = (h % 360 + 360) % 360;
        double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        var (r, g, b) = (int)(h / 60) switch
        {
            0 => (c, x, 0d),
            1 => (x, c, 0d),
            2 => (0d, c, x),
            3 => (0d, x, c),
            4 => (x, 0d, c),
            _ => (c, 0d, x),
        };
        int Byte(double f) => (int)Math.Round(Math.Clamp(f + m, 0, 1) * 255);
        return Hex(Byte(r), Byte(g), Byte(b));
    }

    private static int Rgb(string hex) => Convert.ToInt32(hex.TrimStart('#'), 16);

    private static string Hex(int r, int g, int b) => $"#{r:X2}{g:X2}{b:X2}";
}

/// <summary>The colours offered for the sung syllables, also offered as backgrounds.</summary>
public static class HighlightColors
{
    public static readonly IReadOnlyList<(string Hex, string Name)> All =
    [
        ("#F97316", "Arancio"), ("#EAB308", "Giallo"), ("#22C55E", "Verde"),
        ("#0EA5E9", "Azzurro"), ("#A855F7", "Viola"), ("#EF4444", "Rosso"),
    ];
}
