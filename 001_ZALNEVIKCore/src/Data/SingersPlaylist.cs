namespace ZALNEVIK.Core.Data;

/// <summary>Ogni serata ha la sua playlist dei cantanti: ciò che si canta vi finisce da solo.</summary>
public sealed class SingersPlaylist
{
    /// <summary>la serata «chiude» a quest'ora locale: i cantanti alle 2 di notte stanno ancora nella serata di ieri</summary>
    public const int EveningEndsAtHour = 6;

    /// <summary>«le ultime nel menu»: in cima, da cantare di nuovo con un tocco</summary>
    public const int RecentInMenu = 10;

    /// <summary>La serata a cui appartiene un'ora locale.</summary>
    public static DateOnly EveningOf(DateTime local) => DateOnly.FromDateTime(local.AddHours(-EveningEndsAtHour));

    /// <summary>Il giorno della playlist dei cantanti, o null.</summary>
    public static DateOnly? DayOf(PlaylistInfo playlist) =>
        DateOnly.TryParseExact(playlist.SingersDay, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.None, out var date) ? date : null;

    /// <summary>Le playlist dei cantanti, dalla serata più recente.</summary>
    public static List<PlaylistInfo> ByEvening(IEnumerable<PlaylistInfo> playlists, long? exclude = null) =>
        [.. playlists.Where(p => p.Id != exclude && DayOf(p) is not null)
                     .OrderByDescending(p => DayOf(p))];

    /// <summary>la playlist di un giorno</summary>
    public static PlaylistInfo? OfDay(IEnumerable<PlaylistInfo> playlists, DateOnly day) =>
        playlists.FirstOrDefault(p => DayOf(p) == day);

    /// <summary>Idempotente: al riavvio riprende, nel passaggio di serata apre la nuova.</summary>
    public long Activate()
    {
        // Ensure finds or creates the playlist for the current evening, so repeated calls return
        // the same id and notify only on creation.
        var (id, created) = Ensure();
        if (created) Changed?.Invoke();
        return id;
    }

    public event Action? Changed;

    readonly PlaylistRepository _playlists;
    readonly Func<DateTime> _now;

    /// <summary>
    /// The clock can be injected so the evening boundary can be tested; every sung entry from the
    /// queue is appended to that evening's playlist.
    /// </summary>
    public SingersPlaylist(QueueRepository queue, PlaylistRepository playlists, Func<DateTime>? now = null)
    {
        _playlists = playlists;
        _now = now ?? (() => DateTime.Now);
        queue.Sung += AddSung;
    }

    /// <returns>(id, true) = serata appena nata</returns>
    (long, bool) Ensure()
    {
        // The date is formatted with the invariant culture so it matches the yyyy-MM-dd parse in
        // DayOf.
        var evening = EveningOf(_now()).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        return _playlists.EnsureSingersPlaylist(evening, Core.I18n.L.T("Cantanti {0}", evening));
    }

    void AddSung(QueueEntry entry)
    {
        // Entries without a song are skipped.
        if (entry.SongId is not { } id) return;
        // Ensure runs on every sung song, so a song sung after the 06:00 rollover opens the new
        // evening's playlist.
        _playlists.AddSong(Ensure().Item1, id, entry.Pitch);
        Changed?.Invoke();
    }
}
