/*
 * Formats millisecond durations for display and parses durations typed by the user back into
 * milliseconds.
 */
using System.Globalization;

namespace ZALNEVIK.Core.Presentations;

/// <summary>Formatta per la slide iniziale e riconosce l'orario scritto dall'utente.</summary>
public static class TimeText
{
    public static string Format(long ms)
    {
        ms = Math.Max(0, ms);
        var span = TimeSpan.FromMilliseconds(ms);
        var value = span.ToString(ms >= 3_600_000 ? @"h\:mm\:ss" : @"m\:ss");
        // Tenths are truncated, and left out when zero. 65432 ms gives 1:05, the culture's decimal
        // separator and 4, while 65000 ms gives 1:05.
        int tenths = (int)(ms % 1000 / 100);
        return tenths <= 0 ? value : $"{value}{CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator}{tenths}";
    }

    /// <summary>"mm:ss", "m:ss" o "h:mm:ss"; '.' e ',' per i decimali.</summary>
    public static long? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Trim().Split(':');
        if (parts.Length > 3) return null;

        double seconds = 0;
        for (int i = 0; i < parts.Length; i++)
        {
            bool last = i == parts.Length - 1;
            string p = parts[i].Trim().Replace(',', '.');
            // Only the last part may carry decimals, and every part after the first must be under
            // 60. So 1:05,4 gives 65400 ms, 90 alone gives 90000 ms, and 1:75 gives null.
            if (!last && !int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out _)) return null;
            if (!double.TryParse(p, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double v)) return null;
            if (i > 0 && v >= 60) return null;
            seconds = seconds * 60 + v;
        }
        return (long)Math.Round(seconds * 1000);
    }
}
