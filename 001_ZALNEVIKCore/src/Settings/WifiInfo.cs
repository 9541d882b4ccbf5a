/*
 * Builds the WiFi text shown on screen (through L.T) and the payload for a WiFi QR code. Both
 * return null without a network name, leave out the password when it is blank, and trim name and
 * password.
 */
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.Core.Settings;

public static class WifiInfo
{
    public static string? Text(string? name, string? password)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var text = L.T("Rete WiFi: {0}", name.Trim());
        return string.IsNullOrWhiteSpace(password) ? text : text + "\n" + L.T("Password: {0}", password.Trim());
    }

    public static string? QrText(string? name, string? password)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var ssid = Escape(name.Trim());
        // A blank password gives an open "nopass" network; otherwise the type is WPA.
        return string.IsNullOrWhiteSpace(password)
            ? "WIFI:T:nopass;S:" + ssid + ";;"
            : $"WIFI:T:WPA;S:{ssid};P:{Escape(password.Trim())};;";
    }

    public static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Puts a backslash before each payload delimiter, e.g. "a;b" becomes "a\;b".
    /// </summary>
    private static string Escape(string value)
    {
        var chars = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (ch is '\\' or ';' or ',' or ':' or '"')
            {
                chars.Append('\\');
            }
            chars.Append(ch);
        }
        return chars.ToString();
    }
}
