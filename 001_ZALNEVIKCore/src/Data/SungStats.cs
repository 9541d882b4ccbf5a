using System.Linq;
using Dapper;
using ZALNEVIK.Core.Library;
using Microsoft.Data.Sqlite;
namespace ZALNEVIK.Core.Data;
/// <summary>Persistent sung-songs history: every singer play adds a row keyed by the song's content
/// key — deleting songs or rescans never erase history, and songs without a content key are not
/// recorded.</summary>
public sealed class SungStats
{
    private readonly Database _db;
    private readonly Func<DateTime> _now;
    public SungStats(Database db, QueueRepository queue, Func<DateTime>? now = null)
    {
        _db = db;
        _now = now ?? (() => DateTime.Now);
        // The event now holds this instance, which lives as long as the queue.
        queue.Sung += Record;
    }
    /// <summary>Raised after a play is recorded.</summary>
    public event Action? Changed;

    private void Record(QueueEntry entry)
    {
        if (entry.SongId is not { } songId) return; // no song to tie the play to
        int n;
        // When no songs row has this id, nothing is inserted and Changed is not raised.
        using (var con = _db.Open())
            n = con.Execute("INSERT INTO sung(content_key, sung_at) SELECT content_key, @now FROM songs WHERE id = @songId",
                new { songId, now = ToMs(_now()) });
        if (n > 0) Changed?.Invoke(); // song without a content key → nothing recorded
    }
    /// <summary>Lower bound (unix ms) of a trailing range like "past 6 months" (calendar months), or
    /// null for all time.</summary>
    public long? Since(int amount, StatsUnit unit)
    {
        if (amount <= 0) return null;
        var now = _now();
        // AddMonths clamps to the month's end: 31 May minus 3 months gives the last day of
        // February.
        return ToMs(unit == StatsUnit.Years ? now.AddYears(-amount) : now.AddMonths(-amount));
    }
    /// <summary>Top sung songs within <paramref name="since"/> (null = all time) — ranked by times
    /// sung, one row per song (current attributes; sung of later-deleted copies still counts), each
    /// with best-known meta.</summary>
    public List<SungStat> Top(long? since, int limit)
    {
        // Each history key joins one library row: present copies before missing ones, then the
        // highest id. Keys with no library row drop out. Ties in times go to the latest play.
        const string sql = """
            SELECT g.times, g.last_sung_at, x.*
            FROM (SELECT content_key, COUNT(*) AS times, MAX(sung_at) AS last_sung_at
                  FROM sung WHERE @since IS NULL OR sung_at >= @since
                  GROUP BY content_key) g
            JOIN (SELECT s.id, s.path, s.cdg_path, s.lrc_path, s.kind AS kind_text, s.artist, s.title,
                   s.duration_ms, s.size, s.missing, s.content_key,
                   COALESCE(m.pitch, 0) AS pitch, COALESCE(m.not_working, 0) AS not_working, m.notes,
                   COALESCE(m.cdg_offset_ms, 0) AS sync_offset_ms, COALESCE(m.play_count, 0) AS play_count,
                   s.folder
            FROM songs s LEFT JOIN song_meta m ON m.content_key = s.content_key) x
              ON x.id = (SELECT o.id FROM songs o WHERE o.content_key = g.content_key ORDER BY o.missing, o.id DESC LIMIT 1)
            ORDER BY g.times DESC, g.last_sung_at DESC
            LIMIT @limit
            """;
        using var con = _db.Open();
        // Dapper splits each row at the first id column, so x must start with s.id. A limit of
        // zero or less becomes -1, which SQLite reads as no limit.
        return con.Query<StatRow, SongListItem, (StatRow Row, SongListItem Song)>(
                sql, (row, song) => (row, song), new { since, limit = limit > 0 ? limit : -1 })
            .AsList().Select((r, i) => new SungStat { Rank = i + 1, Times = r.Row.Times, LastSungAt = r.Row.LastSungAt, Song = r.Song }).ToList();
    }
    /// <summary>Summary for the range: distinct songs and total plays (keyed rows that still have a
    /// library copy).</summary>
    public (int Songs, int Times) Summary(long? since)
    {
        // Uses the same library-copy rule as Top's join, so the totals cover the keys Top can
        // rank.
        const string sql = """
            SELECT COUNT(DISTINCT h.content_key) AS songs, COUNT(*) AS times
            FROM sung h
            WHERE (@since IS NULL OR h.sung_at >= @since)
              AND EXISTS (SELECT 1 FROM songs s WHERE s.content_key = h.content_key)
            """;
        using var con = _db.Open();
        var row = con.QuerySingle<SummaryRow>(sql, new { since });
        return (row.Songs, row.Times);

    }
    /// <summary>
    /// DateTimeOffset uses the local offset unless Kind is Utc, so an Unspecified time counts as
    /// local.
    /// </summary>
    private static long ToMs(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();
    private sealed class StatRow
    {
        public int Times { get; init; }
        public long LastSungAt { get; init; }
    }
    private sealed class SummaryRow
    {
        public int Songs { get; init; }
        public int Times { get; init; }
    }
}
