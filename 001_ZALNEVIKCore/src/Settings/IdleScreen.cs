/*
 * Keeps the idle-screen settings: a screen name cut to one line of at most 60 characters, and one
 * logo file kept in the data folder under the fixed base name with one of the allowed extensions.
 * CleanLogo accepts a stored logo name only if it is a bare file name of that base and extension,
 * and LogoPath also requires the file to exist. SaveLogo copies the chosen image in and then
 * deletes the copies with other extensions, so only the new one is left. RequiredCodec reports
 * which image formats need an extra codec.
 */
using System.IO;
using ZALNEVIK.Core.Library;

namespace ZALNEVIK.Core.Settings;

public static class IdleScreen
{
    public const int MaxNextSingers = 5;
    public const int DefaultNextSingers = 3;
    public const string DefaultScreenName = "Ixletia Karaoke Player";
    public const int MaxScreenNameLength = 60;
    private const string LogoName = "logo";
    public static readonly IReadOnlyList<string> LogoExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".avif"];
    public static readonly CodecExtension Webp = new("Webp Image Extensions", "9PG2DK419DRG", "Microsoft.WebpImageExtension", true);
    public static string LogoFilter(string images) =>
        $"{images} (*.png, *.jpg, *.bmp, *.gif, *.webp, *.avif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.avif";

    public static CodecExtension? RequiredCodec(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".webp" => Webp,
            ".avif" => VideoCodec.Av1,
            _ => null,
        };

    public static string CleanScreenName(string? text)
    {
        // Each line is trimmed, empty lines are dropped and the rest are joined by one space, e.g.
        // " Bar \r\n\r\nNight " gives "Bar Night"; runs of spaces inside a line are kept.
        var words = string.Join(" ", (text ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (words.Length > MaxScreenNameLength)
        {
            // A cut can end on a space, hence TrimEnd; blank input falls back to the default name.
            words = words[..MaxScreenNameLength].TrimEnd();
        }
        return words.Length > 0 ? words : DefaultScreenName;
    }

    /// <summary>
    /// name == Path.GetFileName(name) rejects any name with a directory part, so "sub\logo.png"
    /// fails; the base name is compared ignoring case and the extension is lowercased, so
    /// "LOGO.PNG" passes.
    /// </summary>
    public static string? CleanLogo(string? name) =>
        name != null &&
        string.Equals(Path.GetFileNameWithoutExtension(name), LogoName, StringComparison.OrdinalIgnoreCase) &&
        name == Path.GetFileName(name) &&
        LogoExtensions.Contains(Path.GetExtension(name).ToLowerInvariant()) ? name : null;

    public static string? LogoPath(string dataDir, string? name)
    {
        var clean = CleanLogo(name);
        var path = clean == null ? null : Path.Combine(dataDir, clean);
        return path != null && File.Exists(path) ? path : null;
    }

    public static string SaveLogo(string source, string dataDir)
    {
        var extension = Path.GetExtension(source).ToLowerInvariant();
        if (!LogoExtensions.Contains(extension))
        {
            throw new ArgumentException("Formato del logo non ammesso", nameof(source));
        }
        var name = LogoName + extension;
        var target = Path.Combine(dataDir, name);
        // When the source is already the target file (full paths compared ignoring case), the copy
        // is skipped and only the other logos are removed.
        if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(source, target, overwrite: true);
        }
        // Deleting runs only after the copy, so if the copy throws, the previous logo is still
        // there.
        DeleteLogos(dataDir, name);
        return name;
    }

    public static void DeleteLogo(string dataDir) => DeleteLogos(dataDir, null);

    // Un logo alla volta: cambiarne formato non deve lasciare quello precedente a dare al schermo
    private static void DeleteLogos(string dataDir, string? except)
    {
        foreach (var extension in LogoExtensions)
        {
            var name = LogoName + extension;
            // The kept name is compared ignoring case, so the file just saved is never deleted.
            if (!string.Equals(name, except, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(Path.Combine(dataDir, name));
            }
        }
    }
}
