using System.Globalization;
using Dapper;
using ZALNEVIK.Core.I18n;
namespace ZALNEVIK.Core.Data;
/// <summary>
/// Playlists (admin-built) and shared playlists (admin-built but live-read by the
/// singer tablets - a distinct entity from the queue / sala list) plus their ordered items.
/// </summary>
public sealed class PlaylistRepository : IPitchRows
{
    private readonly Database db;

    public PlaylistRepository(Database db) => this.db = db;

    public List<PlaylistInfo> List()
    {
        using var c = db.Open();
        // Singer song lists sit at the bottom (below manual playlists), newest day first. The derived
        // `has_program` flag says whether a music program is attached to the playlist.
        return c.Query<PlaylistInfo>("""
            SELECT p.id, p.name, p.is_shared, p.singers_day, p.is_background, p.created_at, p.updated_at,
                   (SELECT COUNT(*) FROM playlist_items i WHERE i.playlist_id = p.id) AS item_count,
                   EXISTS(SELECT 1 FROM music_programs m WHERE m.playlist_id = p.id) AS has_program
            FROM playlists p ORDER BY p.singers_day IS NOT NULL, p.singers_day DESC, p.name COLLATE NOCASE
            """).AsList();
    }

    public long Create(string name)
    {
        using var c = db.Open();
        long now = Database.Now();
        return c.ExecuteScalar<long>(@"INSERT INTO playlists(name, created_at, updated_at) VALUES (@name, @now, @now) RETURNING id",
            new { name = name.Trim(), now });
    }

    /// <summary>
    /// Get the daily singers playlist for <paramref name="day"/>, creating it if needed:
    /// one per day, so a same-day re-visit reuses it.
    /// </summary>
    public (long Id, bool Created) EnsureSingersPlaylist(string day, string name)
    {
        using var c = db.Open();
        using var tx = c.BeginTransaction();
        // The lookup and insert share a transaction so two same-day calls don't create two lists;
        // the early return disposes the transaction uncommitted, which is harmless since only a
        // read ran.
        long? existing = c.ExecuteScalar<long?>("SELECT id FROM playlists WHERE singers_day = @day", new { day }, tx);
        if (existing is not null) return (existing.Value, false);
        long now = Database.Now();
        long id = c.ExecuteScalar<long>("INSERT INTO playlists(name, singers_day, created_at, updated_at) VALUES (@name, @day, @now, @now) RETURNING id",
            new { name = name.Trim(), day, now }, tx);
        tx.Commit();
        return (id, true);
    }

    /// <summary>Get the background-music playlist, creating it if needed — one, and it isn't
    /// shared.</summary>
    public long EnsureBackgroundPlaylist(string name)
    {
        using var c = db.Open();
        using var tx = c.BeginTransaction();
        // Only one background playlist is expected; if several were flagged, the first one SQLite
        // returns is used.
        long? existing = c.ExecuteScalar<long?>("SELECT id FROM playlists WHERE is_background = 1", transaction: tx);
        if (existing is not null) return existing.Value;
        long now = Database.Now();
        long id = c.ExecuteScalar<long>("INSERT INTO playlists(name, is_background, created_at, updated_at) VALUES (@name, 1, @now, @now) RETURNING id",
            new { name = name.Trim(), now }, tx);
        tx.Commit();
        return id;
    }

    /// <summary>Reset the <b>default</b> names - the background-music playlist and each singers' playlist - to the current
    /// language, but only if the name is still the <i>old-language</i> default: a name the operator typed themselves (or
    /// changed) is kept as-is. A name is "ours" when it equals the default
    /// in any supported language (covers switching, e.g., Italian → English → back to Italian). Returns true if anything
    /// was renamed.</summary>
    public bool TranslateDefaultNames(ZALNEVIK.Core.I18n.Lng lang)
    {
        using var c = db.Open();
        var targets = c.Query<PlaylistInfo>(
            "SELECT id, name, singers_day, is_background FROM playlists WHERE is_background = 1 OR singers_day IS NOT NULL").AsList();
        bool changed = false;
        foreach (var p in targets)
        {
            string defaultName = DefaultName(p, lang);
            // Already in the target language: nothing to write.
            if (p.Name == defaultName) continue;
            // A name counts as a default if it matches the default in any language, so Italian →
            // English → Italian still renames, while a user-edited name never does.
            bool ours = Enum.GetValues<ZALNEVIK.Core.I18n.Lng>().Any(other => p.Name == DefaultName(p, other));
            if (!ours) continue; // a custom name - leave it
            // updated_at is left alone, since this rename is not a user edit.
            c.Execute("UPDATE playlists SET name = @name WHERE id = @id", new { id = p.Id, name = defaultName });
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// The singers' default embeds the day string as stored, e.g. "Cantanti {0}" with day
    /// "2024-05-01" gives "Cantanti 2024-05-01" in Italian; invariant culture keeps the formatting
    /// the same under every UI locale.
    /// </summary>
    private static string DefaultName(PlaylistInfo p, ZALNEVIK.Core.I18n.Lng lang) =>
        p.IsBackground ? L.In(lang, "Musica di sottofondo")
                       : string.Format(CultureInfo.InvariantCulture, L.In(lang, "Cantanti {0}"), p.SingersDay);

    public void Rename(long id, string name)
    {
        using var c = db.Open();
        c.Execute("UPDATE playlists SET name = @name, updated_at = @now WHERE id = @id", new { id, name = name.Trim(), now = Database.Now() });
    }

    /// <summary>Delete a playlist. Its items go
    /// with it (<c>ON DELETE CASCADE</c>).</summary>
    public void Delete(long id)
    {
        using var c = db.Open();
        c.Execute("DELETE FROM playlists WHERE id = @id", new { id });
    }

    /// <summary>Delete every date-keyed singers' playlist that holds nothing (no songs, no
    /// program, no presentation, no quiz); returns how many
    /// went.</summary>
    public int DeleteEmptySingersPlaylists()
    {
        using var c = db.Open();
        // A singers' list still holding a program, presentation or quiz is kept even with no
        // songs; manual and background lists are never touched.
        return c.Execute("""
            DELETE FROM playlists
            WHERE singers_day IS NOT NULL
              AND NOT EXISTS(SELECT 1 FROM playlist_items i WHERE i.playlist_id = playlists.id)
              AND NOT EXISTS(SELECT 1 FROM music_programs m WHERE m.playlist_id = playlists.id)
              AND NOT EXISTS(SELECT 1 FROM presentations r WHERE r.playlist_id = playlists.id)
              AND NOT EXISTS(SELECT 1 FROM quizzes q WHERE q.playlist_id = playlists.id)
            """);
    }

    /// <summary>Mark which playlist is the exclusive shared one (at most one); pass <c>false</c> to clear.</summary>
    public void SetShared(long id, bool shared)
    {
        using var c = db.Open();
        using var tx = c.BeginTransaction();
        // Clearing all flags first inside the same transaction keeps at most one shared playlist;
        // clearing (shared false) only touches this row.
        if (shared) c.Execute("UPDATE playlists SET is_shared = 0", transaction: tx);
        c.Execute("UPDATE playlists SET is_shared = @s WHERE id = @id", new { id, s = shared ? 1 : 0 }, tx);
        tx.Commit();
    }

    public long? SharedPlaylistId()
    {
        using var c = db.Open();
        return c.ExecuteScalar<long?>("SELECT id FROM playlists WHERE is_shared = 1 LIMIT 1");
    }

    public List<PlaylistEntry> Items(long playlistId)
    {
        using var c = db.Open();
        const string sql = """
            SELECT i.id AS item_id, i.playlist_id, i.order_index, i.added_at, i.pitch AS item_pitch, x.*
            FROM playlist_items i
            JOIN (SELECT s.id, s.path, s.cdg_path, s.lrc_path, s.kind AS kind_text, s.artist, s.title,
                   s.duration_ms, s.size, s.missing, s.content_key,
                   COALESCE(m.pitch, 0) AS pitch, COALESCE(m.not_working, 0) AS not_working, m.notes,
                   COALESCE(m.cdg_offset_ms, 0) AS sync_offset_ms, COALESCE(m.play_count, 0) AS play_count,
                   s.folder
                FROM songs s LEFT JOIN song_meta m ON m.content_key = s.content_key) x ON x.id = i.song_id
            WHERE i.playlist_id = @playlistId
            ORDER BY i.order_index, i.id
            """;

        // splitOn "id" splits at x.id, the first column named exactly id; the item's own id is
        // aliased item_id so it stays in the row half.
        return c.Query<PlaylistItemRow, SongListItem, PlaylistEntry>(
            sql,
            (row, song) => new PlaylistEntry
            {
                ItemId = row.ItemId,
                PlaylistId = row.PlaylistId,
                OrderIndex = row.OrderIndex,
                AddedAt = row.AddedAt,
                Pitch = row.ItemPitch,
                Song = song
            },
            new { playlistId },
            splitOn: "id").AsList();
    }

    /// <summary>Append a song; returns the new playlist item id. The stored pitch is
    /// <paramref name="pitch"/> when supplied and otherwise the song's saved pitch
    /// (<see cref="SongMetaRepository.PitchOfSong"/>). Raises <see cref="SongAdded"/>.</summary>
    public long AddSong(long playlistId, long songId, int? pitch = null)
    {
        using var c = db.Open();
        using var tx = c.BeginTransaction();
        // Order numbers start at 0 for an empty playlist (MAX is null, so -1 + 1) and otherwise
        // follow the largest, so a list at 0,1,4 gets 5; gaps left by removals are never filled
        // here.
        int next = c.ExecuteScalar<int>("SELECT COALESCE(MAX(order_index), -1) + 1 FROM playlist_items WHERE playlist_id = @playlistId", new { playlistId }, tx);
        long id = c.ExecuteScalar<long>(@"INSERT INTO playlist_items(playlist_id, song_id, order_index, added_at, pitch)
VALUES (@playlistId, @songId, @next, @now, COALESCE(@pitch, " + SongMetaRepository.PitchOfSong("@songId") + ")) RETURNING id", new { playlistId, songId, next, now = Database.Now(), pitch }, tx);
        Touch(c, tx, playlistId);
        tx.Commit();
        // Raised only after the commit, so a handler reading the playlist already sees the new
        // item.
        SongAdded?.Invoke(playlistId);
        return id;
    }

    /// <summary>Swap a playlist item's song in place: the new song takes the item's position, with the new song's
    /// saved pitch; returns the new item id.</summary>
    public long ReplaceSong(long itemId, long songId)
    {
        using var c = db.Open();
        using var tx = c.BeginTransaction();
        // QuerySingle throws when the item id does not exist, before anything is deleted.
        var (playlistId, order) = c.QuerySingle<(long PlaylistId, long OrderIndex)>(
            "SELECT playlist_id, order_index FROM playlist_items WHERE id = @itemId", new { itemId }, tx);
        // The old row is deleted and a new one inserted, so the item id changes; callers must use
        // the returned id, and the old item's custom pitch is not carried over.
        c.Execute("DELETE FROM playlist_items WHERE id = @itemId", new { itemId }, tx);
        long id = c.ExecuteScalar<long>(@"INSERT INTO playlist_items(playlist_id, song_id, order_index, added_at, pitch)
VALUES (@playlistId, @songId, @order, @now, " + SongMetaRepository.PitchOfSong("@songId") + ") RETURNING id",
            new { playlistId, songId, order, now = Database.Now() }, tx);
        Touch(c, tx, playlistId);
        tx.Commit();
        return id;
    }

    public void RemoveItem(long itemId)
    {
        using var c = db.Open();
        // Removal doesn't renumber the rest or update updated_at; the gap is harmless because
        // ordering is relative.
        c.Execute("DELETE FROM playlist_items WHERE id = @itemId", new { itemId });
    }

    /// Move an item up (-1) or down (+1) by swapping order_index with its neighbour.
    public void Move(long playlistId, long itemId, int delta)
    {
        using var c = db.Open();
        using var tx = c.BeginTransaction();
        // The id tie-break matches Items, so the positions seen here are the ones the user sees
        // even when order_index values repeat.
        var ids = c.Query<long>("SELECT id FROM playlist_items WHERE playlist_id = @playlistId ORDER BY order_index, id", new { playlistId }, tx).AsList();
        int a = ids.IndexOf(itemId), b = a + delta;
        // Moving the first item up or the last one down, or an item not in this playlist, returns
        // without committing, which rolls back and leaves updated_at unchanged.
        if (a < 0 || b < 0 || b >= ids.Count) return;
        (ids[a], ids[b]) = (ids[b], ids[a]);
        // Every item is renumbered 0..n-1 rather than just the two swapped, which also closes gaps
        // and duplicates; a 50-item list costs 50 updates.
        for (int i = 0; i < ids.Count; i++)
            c.Execute("UPDATE playlist_items SET order_index = @i WHERE id = @id", new { i, id = ids[i] }, tx);
        Touch(c, tx, playlistId);
        tx.Commit();
    }

    public int? GetPitch(long itemId)
    {
        using var c = db.Open();
        return c.ExecuteScalar<int?>("SELECT pitch FROM playlist_items WHERE id = @itemId", new { itemId });
    }

    /// <summary>Set a playlist item's pitch; raises <see cref="PitchChanged"/> when the item exists.</summary>
    public void SetPitch(long itemId, int pitch)
    {
        int n;
        using (var c = db.Open())
            n = c.Execute("UPDATE playlist_items SET pitch = @pitch WHERE id = @itemId", new { itemId, pitch });
        // A missing item updates zero rows and raises nothing.
        if (n > 0) PitchChanged?.Invoke(itemId, pitch);
    }

    /// <summary>A playlist item's pitch changed: item id and new pitch.</summary>
    public event Action<long, int>? PitchChanged;

    /// <summary>A song was appended to a playlist: the playlist id.</summary>
    public event Action<long>? SongAdded;

    /// <summary>
    /// Runs inside the caller's transaction so the timestamp only changes if the edit commits.
    /// </summary>
    private static void Touch(System.Data.IDbConnection c, System.Data.IDbTransaction tx, long playlistId) =>
        c.Execute("UPDATE playlists SET updated_at = @now WHERE id = @playlistId", new { playlistId, now = Database.Now() }, transaction: tx);

    private sealed class PlaylistItemRow
    {
        public long ItemId { get; init; }
        public long PlaylistId { get; init; }
        public int OrderIndex { get; init; }
        public long AddedAt { get; init; }
        public int ItemPitch { get; init; }
    }
}

/// <summary>
/// The admin queue — songs singers have selected, waiting to play.
/// </summary>
public sealed class QueueEntry : PitchedEntry
{
    public long Id { get; init; }
    public long? SongId { get; init; }
    public int Position { get; init; }
    public string DeviceId { get; init; }
    public string Status { get; init; } = "pending"; // pending | playing | done | rejected
    public string Singer { get; init; } = "";
    public string Source { get; init; } = "";
    public string Note { get; init; }
    /// The admin's reject reason the singer is shown when their song is declined;
    /// null or empty for a song declined without one.
    public string RejectReason { get; init; }
    /// The rejection notice text shown for a declined song.
    public string RejectText { get; init; }
    /// Opt-in per queued song.
    public bool Record { get; init; }
    /// The song was picked through the battle-mode selection.
    public bool Battle { get; init; }
    public long RequestedAt { get; init; }
    // Song details — what the admin sees in the queue.
    public string Artist { get; init; }
    public string Title { get; init; }
    public bool IsMidi { get; init; }
    public bool IsVideo { get; init; }
    public bool IsPending => Status == "pending";
    public bool IsPlaying => Status == "playing";
    /// <summary>
    /// Without an artist only the title is shown, or an empty string when both are missing.
    /// </summary>
    public string SongText => string.IsNullOrEmpty(Artist) ? (Title ?? "") : Artist + " - " + Title;
}
