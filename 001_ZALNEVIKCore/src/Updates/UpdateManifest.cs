/*
 * Reads a line-based update manifest into a version, an HTTPS download address on Host and a
 * Base64 signature, and checks installer bytes against that signature with an RSA public key.
 * Parse returns null instead of throwing when a value is malformed, a field is missing or the
 * address fails the scheme or host check. IsSigned then verifies a downloaded installer against
 * the parsed Signature.
 */
using System.Security.Cryptography;

namespace ZALNEVIK.Core.Updates;

/// <summary>
/// Die Ankündigung, welche Version der Server anbietet.
///
/// Die URL muss per HTTPS auf dem eigenen Server liegen; der Installer wird
/// über die Signatur geprüft.
/// </summary>
public sealed record UpdateManifest(Version Version, Uri Url, byte[] Signature) {
    public const string Host = "updates.example";

    public const string ManifestUrl = "https://updates.example/downloads/player-version.txt";

    /// <summary>
    /// Öffentlicher Schlüssel zum Prüfen der Installer-Signatur.
    /// </summary>
    public const string PublicKey = """
        <RSAKeyValue><Modulus>ve7D9lGKelGaF4FI2w2pS/tRere5zt0LS/9qpLOA5aVuc2Th1LCy9V0x1HQGUBVsGDUKjpaMlJdEhjE0PmZtpO/jq3PwcLctQaCL9hUEVc7bptk+ffJMhx0/PIBl6Rsi5xF6A+6WMHHhUgR5AenO8tmWxHiAQfkAuht+M7q/2zF1MXdZE2xd8W0LWdvjN14FRIkUr+glePYsZ1AiJiwQhczbMUA+1jywbPsNlHpkKmdehrQ4kdwiZv8ENYT7u4IWYtIQe7bWn2z5u68MW0iIl7Pmm004qxI/X4i9XlQoLMaVHMXAd12fEinrvaEQnjoNyzESFbxslrFpugvUjdDHpkL6A3vslhQjy7k0YC/DcS2Za4uY+szOVI2AHFBKKZKENZq+bEyF0K/7Aois3kjt1feuhkDO8p2BJ5VJrUq4nC4JaXbw0qi2IKMTkA4lHCzvqGYelRZejv6J9C8q24k3qh1ZEGI039xrfGDIUmpYO50xnZz0joY8xjgO6k32QgnJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>
        """;

    /// <summary>Manifest: pro Zeile KEY=VALUE. Version url sig, der Rest egal</summary>
    public static UpdateManifest? Parse(string text) {
        Version? version = null;
        string? url = null;
        byte[]? sig = null;
        // Lines are split on '\n' only, and Trim removes any trailing '\r'; keys are
        // case-insensitive, and a later duplicate overwrites an earlier one.
        foreach (var line in text.Split('\n')) {
            var i = line.IndexOf('=');
            // Skips lines with no '=' and lines whose key would be empty.
            if (i <= 0) continue;
            var key = line[..i].Trim().ToLowerInvariant();
            var value = line[(i + 1)..].Trim();
            try {
                switch (key) {
                    // For example, "1.2" parses with Build and Revision -1, and Normalize turns it
                    // into 1.2.0.0.
                    case "version": version = Normalize(Version.Parse(value)); break;
                    case "url": url = value; break;
                    case "sig": sig = Convert.FromBase64String(value); break;
                }
            } catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException) {
                // A bad version or non-Base64 sig rejects the whole manifest rather than leaving
                // that field unset.
                return null;
            }
        }
        // Rejects http addresses and any host other than Host, compared case-insensitively.
        if (version is null || sig is null || url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase))
            return null;
        return new UpdateManifest(version, uri, sig);
    }

    public bool IsSigned(byte[] installer, string publicKeyXml = PublicKey) {
        using var rsa = RSA.Create();
        rsa.FromXmlString(publicKeyXml);
        // Returns false on mismatch; the hash is SHA-256 over the whole installer, with PKCS#1
        // v1.5 padding.
        return rsa.VerifyData(installer, Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public static Version Normalize(Version v) =>
        new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>Wie im Manifest geschrieben: vier Stellen nur wenn es welche gibt</summary>
    public static string Text(Version v) => v.ToString(v.Revision > 0 ? 4 : 3);
}
