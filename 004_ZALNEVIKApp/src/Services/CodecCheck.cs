/*
 * Decides whether a Microsoft Store codec extension is needed for a media file but not installed,
 * by searching the current user's registered app packages in the registry for a name starting with
 * the extension's package prefix. It also opens the store page for an extension and builds a
 * localized hint that depends on whether it is free.
 */
using System.Diagnostics;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Settings;
using Microsoft.Win32;

namespace ZALNEVIK.App.Services;

public static class CodecCheck
{
    public static CodecExtension? Missing(string path)
    {
        var ext = VideoCodec.RequiredExtension(path);
        // Returns null when no extension is required, when the reader decodes AV1 itself and the
        // file isn't Matroska, or when the package is present.
        if (ext is null || (ext == VideoCodec.Av1 && VideoFrameReader.DecodesAv1 && !VideoCodec.IsMatroska(path)) || Installed(ext)) return null;
        return ext;
    }

    public static CodecExtension? MissingForLogo(string path)
    {
        var ext = IdleScreen.RequiredCodec(path);
        return ext is null || Installed(ext) ? null : ext;
    }

    private static bool Installed(CodecExtension ext)
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
        return key is not null && key.GetSubKeyNames().Any(n => n.StartsWith(ext.Package, StringComparison.OrdinalIgnoreCase));
    }

    public static void OpenStore(CodecExtension ext)
    {
        // If launching the store URL throws, the web URL is opened instead.
        try { Process.Start(new ProcessStartInfo(ext.StoreUrl) { UseShellExecute = true }); }
        catch { Process.Start(new ProcessStartInfo(ext.WebUrl) { UseShellExecute = true }); }
    }

    public static string Hint(CodecExtension ext) => ext.Free
        ? ZALNEVIK.Core.I18n.L.T("Serve {0}, gratuita, dal Microsoft Store.", ext.Name)
        : ZALNEVIK.Core.I18n.L.T("Serve {0}, a pagamento, dal Microsoft Store.", ext.Name);
}
