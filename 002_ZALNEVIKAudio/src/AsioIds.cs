/*
 * Builds and parses ASIO device ids of the form "asio:out:NAME" and "asio:inN:NAME"; IsAsio and
 * callers rely on TryParse as the single parser.
 */
using System.Globalization;

namespace ZALNEVIK.Audio;

/// <summary>Identificativi delle uscite ed entrate ASIO: <c>asio:out:NOME</c>, <c>asio:in3:NOME</c>.</summary>
public static class AsioIds
{
    public const string Prefix = "asio:";

    public static string Output(string driver) => Prefix + "out:" + driver;
    public static string Input(string driver, int channel) => $"{Prefix}in{channel}:{driver}";

    public static bool IsAsio(string? id) => TryParse(id, out _, out _);

    public static bool TryParse(string? id, out string driver, out int channel)
    {
        driver = "";
        channel = -1;
        if (id is null || !id.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        string rest = id[Prefix.Length..];
        if (rest.StartsWith("out:", StringComparison.Ordinal))
        {
            // Outputs carry no channel, so channel stays -1; an empty driver name is rejected.
            driver = rest[4..];
            return driver.Length > 0;
        }
        int firstColon = rest.IndexOf(':');
        // Needs "in" plus at least one digit before the first colon; NumberStyles.None rejects
        // signs and spaces, so "in3:Card" yields channel 3 and driver "Card".
        if (rest.StartsWith("in", StringComparison.Ordinal) && firstColon >= 3
            && int.TryParse(rest.AsSpan(2, firstColon - 2), NumberStyles.None, null, out channel))
        {
            driver = rest[(firstColon + 1)..];
            return driver.Length > 0;
        }
        // A failed int.TryParse leaves channel at 0, so it is reset to -1.
        channel = -1;
        return false;
    }
}
