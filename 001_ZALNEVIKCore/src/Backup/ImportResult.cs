using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.Core.Backup;

/// <summary>Summary returned by playlist importers; keys not found in the library are counted
/// as missing.</summary>
public sealed record ImportResult(int Playlists = 0, int Songs = 0, int NotFound = 0)
{
    /// <summary>
    /// When there are zero playlists, the "no valid playlists" text is shown even if the song count
    /// is nonzero.
    /// </summary>
    public string Describe() => Playlists != 0
        ? (NotFound > 0 ? L.T("Importate {0} playlist e {1} brani. {2} brani non trovati nella libreria.", Playlists, Songs, NotFound)
                        : L.T("Importate {0} playlist e {1} brani.", Playlists, Songs))
        : L.T("Il file non contiene playlist valide.");
}
