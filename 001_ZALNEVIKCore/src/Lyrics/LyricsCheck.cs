using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.Core.Lyrics;

/// <summary>What looks wrong with a song's lyrics, told to the user before the song is sung.</summary>
public static class LyricsCheck
{
    /// <summary>
    /// A warning when the song has no lyrics, when they are not synchronised (plain USLT text spread
    /// over the song), or when they run past the song's end (they belong to another version of
    /// it); null when nothing looks wrong. A duration of 0 is unknown and not checked.
    /// </summary>
    public static string? Warning(IReadOnlyList<SyltLyricItem> items, long durationMs, LyricsSource source)
    {
        if (items.Count == 0) return L.T("Il brano non ha testo");
        if (source == LyricsSource.UsltPlain) return L.T("Il testo non è sincronizzato");
        if (durationMs > 0 && items[^1].Timestamp > durationMs) return L.T("Il testo va oltre la fine del brano");
        return null;
    }
}
