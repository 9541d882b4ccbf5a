using System.Diagnostics;
using System.Net.Http;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Updates;

namespace ZALNEVIK.App.Services;

/// <summary>
/// Looks for a newer version: reads the manifest at <see cref="UpdateManifest.ManifestUrl"/>,
/// compares its version with this one and, when the user agrees, downloads the installer, checks
/// its signature against <see cref="UpdateManifest.PublicKey"/> and runs it. An installer whose
/// signature does not match is never run.
/// </summary>
public sealed class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private readonly IDialogs _dialogs;
    private bool _checking;

    public UpdateService(IDialogs dialogs) => _dialogs = dialogs;

    /// <summary>This program's version, with unset parts as 0.</summary>
    public static Version Current { get; } =
        UpdateManifest.Normalize(typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>
    /// Checks for an update. The automatic check at startup speaks only when there is one; a
    /// <paramref name="manual"/> check also says when there is none or when it failed.
    /// </summary>
    public async Task CheckAsync(bool manual)
    {
        if (_checking) return;
        _checking = true;
        try
        {
            UpdateManifest? manifest;
            try { manifest = UpdateManifest.Parse(await Http.GetStringAsync(UpdateManifest.ManifestUrl)); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                if (manual) _dialogs.Error(L.T("Impossibile controllare gli aggiornamenti: {0}", ex.Message));
                return;
            }
            if (manifest is null)
            {
                if (manual) _dialogs.Error(L.T("Impossibile controllare gli aggiornamenti: {0}", L.T("risposta non valida")));
                return;
            }
            if (manifest.Version <= Current)
            {
                if (manual) _dialogs.Info(L.T("Aggiornamenti"), L.T("Hai già l'ultima versione ({0}).", UpdateManifest.Text(Current)));
                return;
            }
            if (!_dialogs.Confirm(L.T("Aggiornamenti"),
                    L.T("È disponibile la versione {0} (questa è la {1}). Vuoi scaricarla e installarla adesso?",
                        UpdateManifest.Text(manifest.Version), UpdateManifest.Text(Current))))
                return;
            await InstallAsync(manifest);
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>Downloads the installer, checks its signature, then runs it and closes the program.</summary>
    private async Task InstallAsync(UpdateManifest manifest)
    {
        byte[] installer;
        try { installer = await Http.GetByteArrayAsync(manifest.Url); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _dialogs.Error(L.T("Download dell'aggiornamento non riuscito: {0}", ex.Message));
            return;
        }
        if (!manifest.IsSigned(installer))
        {
            _dialogs.Error(L.T("L'aggiornamento scaricato non ha una firma valida e non verrà installato."));
            return;
        }
        var name = Path.GetFileName(manifest.Url.LocalPath);
        var path = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(name) ? "SolsaVex-setup.exe" : name);
        try
        {
            await File.WriteAllBytesAsync(path, installer);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _dialogs.Error(L.T("Impossibile avviare l'aggiornamento: {0}", ex.Message));
            return;
        }
        // The installer replaces the program's files, so the program steps aside.
        System.Windows.Application.Current?.Shutdown();
    }
}
