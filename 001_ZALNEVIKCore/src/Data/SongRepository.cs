using System.Text.RegularExpressions;
using Dapper;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Search;
using ZALNEVIK.Core.Midi;
using Microsoft.Data.Sqlite;

namespace ZALNEVIK.Core.Data;

public sealed partial class SongRepository
{
    internal const string SelectListItem = """
        SELECT s.id, s.path, s.cdg_path, s.lrc_path, s.kind AS kind_text, s.artist, s.title,
               s.duration_ms, s.size, s.missing, s.content_key,
               COALESCE(m.pitch, 0) AS pitch, COALESCE(m.not_working, 0) AS not_working, m.notes,
               COALESCE(m.cdg_offset_ms, 0) AS sync_offset_ms, COALESCE(m.play_count, 0) AS play_count,
               s.folder
        FROM songs s LEFT JOIN song_meta m ON m.content_key = s.content_key
        """;

    private readonly Database _db;
    public SongRepository(Database db) => _db = db;

    /// <summary>Every song directly in <paramref name="root"/> (or below, when
    /// <paramref name="recursive"/>), keyed by path, for the rescan to diff against.</summary>
    public Dictionary<string, IndexRow> GetIndexUnder(string root, bool recursive = true)
    {
        DynamicParameters p = new();
        string where = FolderCondition(root, recursive, p, "f");
        using SqliteConnection c = _db.Open();
        return c.Query<IndexRow>(
                $"SELECT s.id, s.path, s.size, s.mtime, s.cdg_path, s.lrc_path, s.missing FROM songs s WHERE {where}", p)
            .ToDictionary(r => r.Path, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Inserts or updates songs by path and refreshes all their search text.</summary>
    public void UpsertBatch(IReadOnlyList<SongRecord> songs)
    {
        // An empty batch returns before opening a connection or a transaction.
        if (songs.Count == 0) return;
        using SqliteConnection c = _db.Open();
        using SqliteTransaction tx = c.BeginTransaction();
        long now = Database.Now();
        foreach (SongRecord r in songs)
        {
            string folder = LibraryPaths.FolderOf(r.Path);
            // RETURNING gives the id for both the insert and the conflict update, so the FTS row
            // always matches the songs row. A changed file also clears missing here, which brings
            // a forgotten song back.
            long id = c.ExecuteScalar<long>(
                """
                INSERT INTO songs(path, cdg_path, lrc_path, kind, artist, title, duration_ms, size, mtime, content_key, missing, indexed_at, folder,
                                  artist_from_file, title_from_file)
                VALUES (@Path, @CdgPath, @LrcPath, @Kind, @Artist, @Title, @DurationMs, @Size, @Mtime, @ContentKey, 0, @now, @folder,
                        @ArtistFromFile, @TitleFromFile)
                ON CONFLICT(path) DO UPDATE SET
                    cdg_path = excluded.cdg_path, lrc_path = excluded.lrc_path, kind = excluded.kind,
                    artist = excluded.artist, title = excluded.title, duration_ms = excluded.duration_ms,
                    size = excluded.size, mtime = excluded.mtime, content_key = excluded.content_key,
                    missing = 0, indexed_at = excluded.indexed_at, folder = excluded.folder,
                    artist_from_file = excluded.artist_from_file, title_from_file = excluded.title_from_file
                RETURNING id;
                """, new
                {
                    r.Path, r.CdgPath, r.LrcPath, Kind = r.Kind.ToString(), r.Artist, r.Title, r.DurationMs,
                    r.Size, r.Mtime, r.ContentKey, now, folder, r.ArtistFromFile, r.TitleFromFile
                }, tx);
            IndexForSearch(c, tx, id, r.Artist, r.Title, r.Path, folder);
        }
        tx.Commit();
    }

    /// <summary>(Re)writes the FTS document for one song row.</summary>
    private static void IndexForSearch(SqliteConnection c, SqliteTransaction tx,
        long id, string? artist, string? title, string path, string folder)
    {
        // FTS5 has no upsert, so the old document is deleted first; the insert alone would leave a
        // second document under the same rowid.
        c.Execute("DELETE FROM songs_fts WHERE rowid = @id", new { id }, tx);
        // A null artist is stored as an empty string; title goes in as given.
        c.Execute("INSERT INTO songs_fts(rowid, artist, title, filename, folder) VALUES (@id, @artist, @title, @filename, @folder)",
            new { id, artist = artist ?? "", title, filename = LibraryPaths.SearchFileName(path), folder = LibraryPaths.SearchFolder(folder) }, tx);
    }

    /// <summary>Re-derives artist and title from the filename for each song whose names came
    /// from it; the artists the library knows from elsewhere help split the filename.</summary>
    public void ResolveFileNames()
    {
        using SqliteConnection c = _db.Open();
        List<NameRow> rows = c.Query<NameRow>(
            "SELECT id, path, folder, artist, title, artist_from_file, title_from_file FROM songs").AsList();
        // Only artists that came from tags go in, so artists guessed from filenames never feed
        // back into the next guesses.
        KnownArtists known = new(rows.Where(r => !r.ArtistFromFile && r.Artist != null).Select(r => r.Artist!), rows.Select(r => r.Path));
        using SqliteTransaction tx = c.BeginTransaction();
        foreach (NameRow r in rows)
        {
            // Rows whose artist and title both came from tags are never touched.
            if (!r.ArtistFromFile && !r.TitleFromFile) continue;
            (string? artist, string? title) = FilenameMetadata.Parse(r.Path, known);
            // A field is replaced only when it came from the filename, so tag values win even when
            // the other field is re-derived.
            string? a = r.ArtistFromFile ? artist : r.Artist;
            string? t = r.TitleFromFile ? title : r.Title;
            // Unchanged rows are skipped so they don't get a pointless update and FTS rewrite.
            if (a == r.Artist && t == r.Title) continue;
            c.Execute("UPDATE songs SET artist = @artist, title = @title WHERE id = @Id", new { r.Id, artist = a, title = t }, tx);
            IndexForSearch(c, tx, r.Id, a, t, r.Path, r.Folder);
        }
        tx.Commit();
    }

    public void SetMissing(IEnumerable<long> ids, bool missing)
    {
        using SqliteConnection c = _db.Open();
        using SqliteTransaction tx = c.BeginTransaction();
        foreach (long id in ids)
            c.Execute("UPDATE songs SET missing = @m WHERE id = @id", new { id, m = missing ? 1 : 0 }, tx);
        tx.Commit();
    }

    /// <summary>Deletes every missing song that is not referenced by a playlist, the queue, or
    /// the sing history. Returns the number deleted.</summary>
    public int PurgeMissing()
    {
        using SqliteConnection c = _db.Open();
        using SqliteTransaction tx = c.BeginTransaction();
        int removed = PurgeMissing(c, tx);
        tx.Commit();
        return removed;
    }

    internal static int PurgeMissing(SqliteConnection c, SqliteTransaction tx)
    {
        // The FTS rows go first because the subquery finds them through songs rows that the next
        // statement deletes; the other order would leave orphaned search documents.
        c.Execute("""
            DELETE FROM songs_fts WHERE rowid IN (SELECT id FROM songs WHERE missing = 1
              AND id NOT IN (SELECT song_id FROM playlist_items)
              AND id NOT IN (SELECT song_id FROM queue WHERE song_id IS NOT NULL)
              AND content_key NOT IN (SELECT content_key FROM sung))
            """, transaction: tx);
        // This uses the same condition as the statement above, so both delete the same set of ids
        // inside the one transaction.
        int removed = c.Execute("""
            DELETE FROM songs WHERE id IN (SELECT id FROM songs WHERE missing = 1
              AND id NOT IN (SELECT song_id FROM playlist_items)
              AND id NOT IN (SELECT song_id FROM queue WHERE song_id IS NOT NULL)
              AND content_key NOT IN (SELECT content_key FROM sung))
            """, transaction: tx);
        // The 'optimize' command merges the FTS5 index segments after the deletes; it runs on
        // every purge, even one that removes nothing.
        c.Execute("INSERT INTO songs_fts(songs_fts) VALUES ('optimize')", transaction: tx);
        return removed;
    }

    /// <summary>How many songs <see cref="RemoveFolder"/> would forget in <paramref name="folder"/>.</summary>
    public int CountRemovable(string folder, IReadOnlyList<string> keep)
    {
        DynamicParameters p = new();
        using SqliteConnection c = _db.Open();
        return c.ExecuteScalar<int>($"SELECT COUNT(*) FROM songs s WHERE {RemovableCondition(folder, keep, p)}", p);
    }

    /// <summary>Forgets the songs in <paramref name="folder"/> and its subfolders, except those
    /// under a tree in <paramref name="keep"/>. They are soft-deleted, so the sing history and
    /// playlists keep them, and a rescan that still finds a file revives it. Returns the
    /// number forgotten.</summary>
    public int RemoveFolder(string folder, IReadOnlyList<string> keep)
    {
        DynamicParameters p = new();
        using SqliteConnection c = _db.Open();
        return c.Execute($"UPDATE songs AS s SET missing = 1 WHERE {RemovableCondition(folder, keep, p)}", p);
    }

    /// <summary>Present songs in <paramref name="folder"/>'s tree, minus those under a tree in <paramref name="keep"/>.</summary>
    private static string RemovableCondition(string folder, IReadOnlyList<string> keep, DynamicParameters p)
    {
        // Only present songs are counted or removed, so RemoveFolder and CountRemovable agree and
        // an already-missing song isn't counted twice.
        var parts = new List<string> { "s.missing = 0", FolderCondition(folder, true, p, "f") };
        for (int i = 0; i < keep.Count; i++)
            parts.Add("NOT " + FolderCondition(keep[i], true, p, "k" + i));
        return string.Join(" AND ", parts);
    }

    public void UpdateDuration(long id, long durationMs)
    {
        using SqliteConnection c = _db.Open();
        c.Execute("UPDATE songs SET duration_ms = @durationMs WHERE id = @id", new { id, durationMs });
    }

    public SongListItem? Get(long id)
    {
        using SqliteConnection c = _db.Open();
        return c.QuerySingleOrDefault<SongListItem>(SelectListItem + " WHERE s.id = @id", new { id });
    }

    public SongListItem? GetByPath(string path)
    {
        using SqliteConnection c = _db.Open();
        return c.QuerySingleOrDefault<SongListItem>(SelectListItem + " WHERE s.path = @path", new { path });
    }

    /// <summary>For the playlist backup import: a song (by filename, else by artist and title) that already
    /// exists on this machine.</summary>
    public SongListItem? FindForBackup(string? fileName, string? artist, string title)
    {
        using SqliteConnection c = _db.Open();
        if (!string.IsNullOrEmpty(fileName))
        {
            SongListItem? byFile = c.QueryFirstOrDefault<SongListItem>(
                SelectListItem + " WHERE s.missing = 0 AND s.path LIKE @p ESCAPE '\\' ORDER BY s.id",
                new { p = "%" + EscapeLike(Path.DirectorySeparatorChar + fileName) });
            if (byFile != null) return byFile;
        }
        // The fallback compares a missing artist as an empty string, so a null artist argument
        // matches songs with no artist.
        return c.QueryFirstOrDefault<SongListItem>(
            SelectListItem + " " + """
             WHERE s.missing = 0 AND s.title = @title COLLATE NOCASE
               AND COALESCE(s.artist, '') = @artist COLLATE NOCASE
             ORDER BY s.id
             """, new { title = title.Trim(), artist = artist?.Trim() ?? "" });
    }

    public int Count(bool includeMissing = false)
    {
        using SqliteConnection c = _db.Open();
        return c.ExecuteScalar<int>(
            includeMissing ? "SELECT COUNT(*) FROM songs" : "SELECT COUNT(*) FROM songs WHERE missing = 0");
    }

    /// <summary>How many present songs sit directly in each library folder; when
    /// <paramref name="onlyWithLyrics"/>, the count holds only those with lyrics and the
    /// total all of them.</summary>
    public List<FolderCount> FolderCounts(bool onlyWithLyrics)
    {
        using SqliteConnection c = _db.Open();
        return c.Query<FolderCount>(
            "SELECT folder, " + (onlyWithLyrics
                ? "SUM(CASE WHEN kind <> 'None' THEN 1 ELSE 0 END)" : "COUNT(*)") +
            " AS count, COUNT(*) AS total FROM songs WHERE missing = 0 GROUP BY folder").AsList();
    }

    /// <summary>Runs a search; ranks exact then fuzzy matches first when text is given.</summary>
    public List<SongListItem> Search(SongQuery q)
    {
        var sql = new System.Text.StringBuilder(SelectListItem);
        var where = new List<string>();
        var p = new DynamicParameters();

        using SqliteConnection c = _db.Open();
        string? match = BuildMatch(q.Text);
        // The vocabulary is read only when fuzzy is asked for and the text gives some terms. When
        // no term has a near word, the plain prefix match is used.
        string? fuzzyMatch = q.Fuzzy && match != null
            ? BuildFuzzyMatch(q.Text, c.Query<string>("SELECT term FROM songs_fts_vocab").AsList()) : null;
        if (match != null)
        {
            where.Add("s.id IN (SELECT rowid FROM songs_fts WHERE songs_fts MATCH @found)");
            // The filter uses the fuzzy expression when one exists, so it is a superset of the
            // plain match, and the ranking below still puts the exact hits first.
            p.Add("found", fuzzyMatch ?? match);
        }
        if (q.OnlyWithLyrics) where.Add("s.kind <> 'None'");
        if (!q.IncludeMissing) where.Add("s.missing = 0");
        if (q.NotWorking == NotWorkingFilter.OnlyWorking) where.Add("COALESCE(m.not_working, 0) = 0");
        if (q.NotWorking == NotWorkingFilter.OnlyNotWorking) where.Add("COALESCE(m.not_working, 0) = 1");
        if (q.Format == FormatFilter.Midi) where.Add(MidiFile.SqlCondition("s.path"));
        if (q.Format == FormatFilter.Audio) where.Add("NOT " + MidiFile.SqlCondition("s.path"));
        if (q.Format == FormatFilter.Audio) where.Add("NOT " + VideoFile.SqlCondition("s.path"));
        if (q.Format == FormatFilter.Video) where.Add(VideoFile.SqlCondition("s.path"));
        if (q.Folder != null) where.Add(FolderCondition(q.Folder, q.IncludeSubfolders, p, "f"));

        if (where.Count > 0) sql.Append(" WHERE ").AppendJoin(" AND ", where);
        sql.Append(" ORDER BY ");
        if (match != null)
        {
            // Rank 0 is a whole-text tag match, 1 is every word whole in artist or title, 2 is
            // every word as a prefix there, 3 is a match anywhere, such as the filename or folder,
            // and 4 is only the fuzzy extras.
            sql.Append($"""
                CASE WHEN s.artist = @exact COLLATE NOCASE OR s.title = @exact COLLATE NOCASE THEN 0
                     WHEN s.id IN (SELECT rowid FROM songs_fts WHERE songs_fts MATCH @whole) THEN 1
                     WHEN s.id IN (SELECT rowid FROM songs_fts WHERE songs_fts MATCH @inNames) THEN 2
                     {(fuzzyMatch == null ? "ELSE 3" : "WHEN s.id IN (SELECT rowid FROM songs_fts WHERE songs_fts MATCH @match) THEN 3 ELSE 4")} END,
                """);
            if (fuzzyMatch != null) p.Add("match", match);
            // This collapses runs of whitespace to single spaces, so "  abba   gold " compares
            // equal to "abba gold".
            p.Add("exact", string.Join(' ', q.Text!.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)));
            p.Add("whole", BuildMatch(q.Text!, NameColumns, prefix: false));
            p.Add("inNames", BuildMatch(q.Text!, NameColumns));
        }
        // Songs with no artist sort by their title, and ties break on title.
        sql.Append(" COALESCE(s.artist, s.title) COLLATE NOCASE, s.title COLLATE NOCASE LIMIT @limit OFFSET @offset");
        p.Add("limit", q.Limit);
        p.Add("offset", q.Offset);
        return c.Query<SongListItem>(sql.ToString(), p).AsList();
    }

    /// <summary>Songs in <paramref name="folder"/>, or in its whole tree when
    /// <paramref name="recursive"/>; adds the parameters under <paramref name="name"/>.</summary>
    private static string FolderCondition(string folder, bool recursive, DynamicParameters p, string name)
    {
        // Trimming first makes "C:\Songs\" and "C:\Songs" give the same parameters, so both forms
        // select the same rows.
        folder = Path.TrimEndingDirectorySeparator(folder);
        p.Add(name, folder);
        // Non-recursive asks for an exact folder match, so songs in subfolders are left out.
        if (!recursive) return "s.folder = @" + name;
        char sep = Path.DirectorySeparatorChar;
        string lo = folder.EndsWith(sep) ? folder : folder + sep;
        p.Add(name + "lo", lo);
        // The upper bound swaps the trailing separator for the next character, so every folder
        // beginning with "lo" sorts in [lo, hi) and an index range scan covers the subtree. With
        // '\', "C:\Songs\" through "C:\Songs]" excludes the sibling "C:\Songs2", which the prefix
        // "C:\Songs" alone would take in.
        p.Add(name + "hi", lo[..^1] + (char)(sep + 1));
        return $"(s.folder = @{name} OR (s.folder >= @{name}lo AND s.folder < @{name}hi))";
    }

    /// <summary>Where the ranking looks: the tag fields.</summary>
    private const string NameColumns = "{artist title}";

    /// <summary>More than this per query term stops helping and starts scanning.</summary>
    private const int MaxFuzzyTerms = 30;

    /// <summary>Builds an FTS5 expression from free text, one quoted term per word. When
    /// <paramref name="columns"/> is given, every term is restricted to those fields.</summary>
    internal static string? BuildMatch(string text) => BuildMatch(text, null);
    internal static string? BuildMatch(string text, string? columns, bool prefix = true)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string filter = columns == null ? "" : columns + " : ";
        // A trailing * widens a term to every word it begins.
        string star = prefix ? "*" : "";
        // Quoting each token keeps FTS5 operators and keywords such as OR or NEAR in the user text
        // from being read as syntax. The regex yields only letters, digits and marks, so no quote
        // can end up inside one.
        var terms = Word().Matches(text).Select(m => $"{filter}\"{m.Value}\"{star}").ToList();
        return terms.Count > 0 ? string.Join(' ', terms) : null;
    }

    /// <summary>The expression for the fuzzy fallback: every term still required, either as a
    /// prefix of itself or of a near dictionary word. Null when no term has a near word.</summary>
    internal static string? BuildFuzzyMatch(string text, IReadOnlyList<string> terms)
    {
        bool any = false;
        var clauses = TextFilter.Words(text).Select(w =>
        {
            var variants = terms.Select(t =>
            {
                int length = Fuzzy.NearLength(w, t);
                // NearLength gives how long a prefix of t counts as near w, with 0 meaning none;
                // that prefix becomes a term of its own.
                return length > 0 ? t[..length] : null;
            }).OfType<string>().Where(t => !t.StartsWith(w, StringComparison.Ordinal))
              .Distinct().Take(MaxFuzzyTerms).ToList();
            any |= variants.Count > 0;
            // Every word stays required through AND, and its variants only widen that word by OR.
            return variants.Count > 0
                ? $"(\"{w}\"* OR {string.Join(" OR ", variants.Select(t => "\"" + t + "\"*"))})"
                : "\"" + w + "\"*";
        }).ToList();
        return any ? string.Join(" AND ", clauses) : null;
    }

    private static string EscapeLike(string s) =>
        s.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");

    /// <summary>A library row as the cheap comparison a rescan needs — no FTS, no metadata
    /// joins.</summary>
    public sealed class IndexRow
    {
        public long Id { get; init; }
        public string Path { get; init; } = "";
        public long Size { get; init; }
        public long Mtime { get; init; }
        public string? CdgPath { get; init; }
        public string? LrcPath { get; init; }
        public bool Missing { get; init; }
    }

    /// <summary>What <see cref="ResolveFileNames"/> needs for one song.</summary>
    private sealed class NameRow
    {
        public long Id { get; init; }
        public string Path { get; init; } = "";
        public string Folder { get; init; } = "";
        public string? Artist { get; init; }
        public string Title { get; init; } = "";
        public bool ArtistFromFile { get; init; }
        public bool TitleFromFile { get; init; }
    }

    [GeneratedRegex(@"[\p{L}\p{N}\p{M}]+")]
    private static partial Regex Word();
}
