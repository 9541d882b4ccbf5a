using Dapper;
using ZALNEVIK.Core.Library;
using Microsoft.Data.Sqlite;

namespace ZALNEVIK.Core.Data;

/// <summary>
/// The library database — a local SQLite file. Dapper covers the queries, FTS5 backs the song
/// search, and WAL lets readers and writers work side by side on separate connections.
/// </summary>
public sealed class Database
{
    private readonly string _connectionString;

    // ── Migrations ───────────────────────────────────────────────────────────────────────────────
    //
    // The schema history, applied in order. Two rules: NEVER edit a migration that has shipped
    // (a user's library already ran it), and always add new schema as the next entry at the end.

    private sealed record Migration(string Sql, Action<SqliteConnection, SqliteTransaction>? After = null);

    private static readonly Migration[] Migrations =
    [
        // Migration 1 — the initial schema.
        new("""
        CREATE TABLE songs(
            id           INTEGER PRIMARY KEY,
            path         TEXT NOT NULL UNIQUE COLLATE NOCASE,
            cdg_path     TEXT,
            lrc_path     TEXT,
            kind         TEXT NOT NULL,
            artist       TEXT,
            title        TEXT NOT NULL,
            duration_ms  INTEGER NOT NULL DEFAULT 0,
            size         INTEGER NOT NULL,
            mtime        INTEGER NOT NULL,
            content_key  TEXT NOT NULL,
            missing      INTEGER NOT NULL DEFAULT 0,
            indexed_at   INTEGER NOT NULL
        );
        CREATE INDEX ix_songs_content_key ON songs(content_key);
        CREATE INDEX ix_songs_artist_title ON songs(artist COLLATE NOCASE, title COLLATE NOCASE);

        CREATE VIRTUAL TABLE songs_fts USING fts5(
            artist, title, filename,
            tokenize = 'unicode61 remove_diacritics 2'
        );

        CREATE TABLE song_meta(
            content_key    TEXT PRIMARY KEY,
            pitch          INTEGER NOT NULL DEFAULT 0,
            not_working    INTEGER NOT NULL DEFAULT 0,
            notes          TEXT,
            cdg_offset_ms  INTEGER NOT NULL DEFAULT 0,
            play_count     INTEGER NOT NULL DEFAULT 0,
            last_played    INTEGER
        );

        CREATE TABLE playlists(
            id          INTEGER PRIMARY KEY,
            name        TEXT NOT NULL,
            is_shared   INTEGER NOT NULL DEFAULT 0,
            created_at  INTEGER NOT NULL,
            updated_at  INTEGER NOT NULL
        );

        CREATE TABLE playlist_items(
            id           INTEGER PRIMARY KEY,
            playlist_id  INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE,
            song_id      INTEGER NOT NULL REFERENCES songs(id) ON DELETE CASCADE,
            order_index  INTEGER NOT NULL,
            added_at     INTEGER NOT NULL
        );
        CREATE INDEX ix_playlist_items_playlist ON playlist_items(playlist_id, order_index);

        CREATE TABLE queue(
            id            INTEGER PRIMARY KEY,
            singer        TEXT NOT NULL,
            song_id       INTEGER REFERENCES songs(id) ON DELETE SET NULL,
            status        TEXT NOT NULL,
            position      INTEGER NOT NULL,
            source        TEXT NOT NULL,
            device_id     TEXT,
            note          TEXT,
            requested_at  INTEGER NOT NULL
        );
        CREATE INDEX ix_queue_status ON queue(status, position);
        """),

        // Migration 2 — the folder is a search field.
        // songs_fts cannot grow a column; FTS5 has no ALTER, so it is rebuilt.
        new("""
        ALTER TABLE songs ADD COLUMN folder TEXT NOT NULL DEFAULT '' COLLATE NOCASE;
        CREATE INDEX ix_songs_folder ON songs(folder);

        DROP TABLE songs_fts;
        CREATE VIRTUAL TABLE songs_fts USING fts5(
            artist, title, filename, folder,
            tokenize = 'unicode61 remove_diacritics 2'
        );
        """, FillFolderAndSearch),

        // Migration 3 — a pitch per playlist item and per queue entry, seeded from the song's
        // own pitch, and playlists that belong to a singers' day.
        new($"""
        ALTER TABLE playlist_items ADD COLUMN pitch INTEGER NOT NULL DEFAULT 0;
        UPDATE playlist_items SET pitch = {SongMetaRepository.PitchOfSong("playlist_items.song_id")};
        ALTER TABLE queue ADD COLUMN pitch INTEGER NOT NULL DEFAULT 0;
        UPDATE queue SET pitch = {SongMetaRepository.PitchOfSong("queue.song_id")};

        ALTER TABLE playlists ADD COLUMN singers_day TEXT;
        CREATE UNIQUE INDEX ix_playlists_singers_day ON playlists(singers_day)
            WHERE singers_day IS NOT NULL;
        """),

        // Migration 4 — why a queue entry was not sung: a reason code and its free text.
        new("""
        ALTER TABLE queue ADD COLUMN reject_reason TEXT;
        ALTER TABLE queue ADD COLUMN reject_text TEXT;
        """),

        // Migration 5 — whether a request is recorded.
        new("ALTER TABLE queue ADD COLUMN record INTEGER NOT NULL DEFAULT 0;"),

        // Migration 6 — at most one background playlist.
        new("""
        ALTER TABLE playlists ADD COLUMN is_background INTEGER NOT NULL DEFAULT 0;
        CREATE UNIQUE INDEX ix_playlists_background ON playlists(is_background) WHERE is_background = 1;
        """),

        // Migration 7 — per-song tempo and gain, next to pitch.
        new("""
        ALTER TABLE song_meta ADD COLUMN tempo INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE song_meta ADD COLUMN gain_db INTEGER NOT NULL DEFAULT 0;
        """),

        // Migration 8 — the sung-log, backfilled from the singers' day playlists.
        new("""
        CREATE TABLE sung(
            id           INTEGER PRIMARY KEY,
            content_key  TEXT NOT NULL,
            sung_at      INTEGER NOT NULL
        );
        CREATE INDEX ix_sung_at ON sung(sung_at);
        INSERT INTO sung(content_key, sung_at)
        SELECT s.content_key, i.added_at
        FROM playlist_items i
        JOIN playlists p ON p.id = i.playlist_id
        JOIN songs s ON s.id = i.song_id
        WHERE p.singers_day IS NOT NULL
        ORDER BY i.added_at, i.id;
        """),

        // Migration 9 — the battle: one contest at a time, its voters and their star votes.
        new("""
        ALTER TABLE queue ADD COLUMN battle INTEGER NOT NULL DEFAULT 0;
        CREATE TABLE battle(
            id           INTEGER PRIMARY KEY CHECK (id = 1),
            phase        TEXT NOT NULL,
            max_entries  INTEGER NOT NULL,
            deadline     INTEGER NOT NULL,
            reveal_at    INTEGER NOT NULL,
            results_sent INTEGER NOT NULL,
            check_ip     INTEGER NOT NULL
        );
        INSERT INTO battle VALUES (1, 'off', 0, 0, 0, 0, 1);
        CREATE TABLE battle_voters(
            id           INTEGER PRIMARY KEY,
            device_id    TEXT NOT NULL UNIQUE,
            ip           TEXT NOT NULL,
            name_key     TEXT NOT NULL UNIQUE,
            name         TEXT NOT NULL
        );
        CREATE TABLE battle_votes(
            voter_id     INTEGER NOT NULL REFERENCES battle_voters(id) ON DELETE CASCADE,
            queue_id     INTEGER NOT NULL REFERENCES queue(id) ON DELETE CASCADE,
            stars        INTEGER NOT NULL,
            PRIMARY KEY (voter_id, stars),
            UNIQUE (voter_id, queue_id)
        );
        """),

        // Migration 10 — the song's MIDI file.
        new("ALTER TABLE song_meta ADD COLUMN midi TEXT;"),

        // Migration 11 — the search index's term vocabulary, read straight from FTS5.
        new("CREATE VIRTUAL TABLE songs_fts_vocab USING fts5vocab(songs_fts, 'row');"),

        // Migration 12 — sound range and presentations.
        // Per-song start and end offsets next to pitch and tempo, and named presentations
        // that store their own data.
        new("""
        ALTER TABLE song_meta ADD COLUMN sound_start_ms INTEGER;
        ALTER TABLE song_meta ADD COLUMN sound_end_ms INTEGER;
        CREATE TABLE presentations(
            id           INTEGER PRIMARY KEY,
            name         TEXT NOT NULL UNIQUE COLLATE NOCASE,
            playlist_id  INTEGER REFERENCES playlists(id) ON DELETE SET NULL,
            data         TEXT NOT NULL,
            updated_at   INTEGER NOT NULL
        );
        """),

        // Migration 13 — venues and music programs, one program per playlist.
        new("""
        CREATE TABLE venues(
            id    INTEGER PRIMARY KEY,
            name  TEXT NOT NULL,
            data  TEXT NOT NULL
        );
        CREATE TABLE music_programs(
            id           INTEGER PRIMARY KEY,
            playlist_id  INTEGER NOT NULL UNIQUE REFERENCES playlists(id) ON DELETE CASCADE,
            venue_id     INTEGER REFERENCES venues(id),
            data         TEXT NOT NULL,
            updated_at   INTEGER NOT NULL
        );
        """),

        // Migration 14 — empty; it keeps the numbering.
        new("SELECT 1;"),

        // Migration 15 — whether the artist or the title came from the filename.
        // Existing rows are walked once and marked for re-indexing.
        new("""
        ALTER TABLE songs ADD COLUMN artist_from_file INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE songs ADD COLUMN title_from_file INTEGER NOT NULL DEFAULT 0;
        """, MarkNamesFromFile),

        // Migration 16 — the song's measured loudness.
        new("ALTER TABLE song_meta ADD COLUMN loudness_lufs REAL;"),

        // Migration 17 — repertoire quizzes.
        new("""
        CREATE TABLE quizzes(
            id           INTEGER PRIMARY KEY,
            name         TEXT NOT NULL UNIQUE COLLATE NOCASE,
            playlist_id  INTEGER REFERENCES playlists(id) ON DELETE SET NULL,
            data         TEXT NOT NULL,
            updated_at   INTEGER NOT NULL
        );
        CREATE TABLE quiz_rows(
            id         INTEGER PRIMARY KEY,
            quiz_id    INTEGER NOT NULL REFERENCES quizzes(id) ON DELETE CASCADE,
            item_id    INTEGER NOT NULL REFERENCES playlist_items(id) ON DELETE CASCADE,
            kind       TEXT NOT NULL,
            lyrics     INTEGER NOT NULL DEFAULT 0,
            start_ms   INTEGER NOT NULL DEFAULT 0,
            question   TEXT NOT NULL DEFAULT '',
            sentence   TEXT NOT NULL DEFAULT '',
            options    TEXT NOT NULL,
            correct    INTEGER NOT NULL DEFAULT 0,
            UNIQUE (quiz_id, item_id)
        );
        """),

        // Migration 18 — active quiz game.
        new("""
        CREATE TABLE quiz_game(
            id     INTEGER PRIMARY KEY CHECK (id = 1),
            state  TEXT NOT NULL
        );
        """),

        // Migration 19 — purge missing sources.
        // Delete every song whose source file is gone, together with what pointed at it.
        new("SELECT 1;", (c, tx) => SongRepository.PurgeMissing(c, tx)),
    ];

    /// <summary>
    /// Runs once per process, before any Database instance queries, so every Dapper mapping in the
    /// program sees the underscore matching.
    /// </summary>
    static Database()
    {
        // Matches snake_case columns to PascalCase properties, so records and SELECTs stay plain.
        DefaultTypeMap.MatchNamesWithUnderscores = true;
    }

    public Database(string path)
    {
        // Path is kept as given; only the connection string is built from it.
        Path = path;
        var sb = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            ForeignKeys = true,
            Pooling = true,
        };
        _connectionString = sb.ToString();

        // This connection lives only for setup. WAL, migration and vacuum all run on it before the
        // constructor returns, so no other caller can see a half-migrated file.
        using var c = Open();
        // journal_mode=WAL is stored in the file itself, so setting it here also covers every
        // connection opened later.
        c.Execute("PRAGMA journal_mode=WAL;");
        // WAL is switched on before migrating, so the migration transactions already commit
        // through the WAL.
        Migrate(c);
        // Deletions leave free pages behind. Released only when at least a quarter of the file
        // is free and that comes to eight megabytes or more.
        VacuumIfMostlyFree(c);
    }

    /// <summary>
    /// VACUUM cannot run inside a transaction. It is called only after Migrate has committed every
    /// step.
    /// </summary>
    private static void VacuumIfMostlyFree(SqliteConnection c)
    {
        var pages = c.ExecuteScalar<long>("PRAGMA page_count;");
        var free = c.ExecuteScalar<long>("PRAGMA freelist_count;");
        var pageSize = c.ExecuteScalar<long>("PRAGMA page_size;");
        // Example: 10,000 pages of 4,096 bytes with 3,000 free gives 12,000 > 10,000, and 3,000 ×
        // 4,096 is about 12.3 MB, so the file is vacuumed. With 2,000 free pages nothing happens.
        // Both tests must hold, so a small file never vacuums.
        if (free * 4 > pages && free * pageSize >= 8L * 1024 * 1024)
        {
            c.Execute("VACUUM;");
        }
    }

    public string Path { get; }

    /// <summary>A new connection with our standard per-connection pragmas.</summary>
    public SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        // A writer on another connection must wait rather than fail.
        c.Execute("PRAGMA busy_timeout=5000;");
        return c;
    }

    /// <summary>
    /// Unix milliseconds in UTC, the unit used by the *_at, mtime and sung_at columns.
    /// </summary>
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // ── Maintenance ──

    /// <summary>How many migrations this build knows — the schema version a library sits at
    /// once current.</summary>
    public static int SchemaVersion => Migrations.Length;

    // ── Migration machinery ──────────────────────────────────────────────────────────────────────
    //
    // The schema version lives in SQLite's user_version — a number SQLite itself owns, bumps only
    // at commit, and survives being copied with the file between machines. Every migration runs
    // inside its own transaction together with its user_version bump, so a half-applied migration
    // can never be recorded, and the whole chain is idempotent: re-opening a current database
    // finds nothing to do.

    private static void Migrate(SqliteConnection c)
    {
        // A fresh file reads 0, so every migration runs from the first. A file at or past
        // Migrations.Length skips the loop entirely.
        var current = (int)c.ExecuteScalar<long>("PRAGMA user_version;");
        for (; current < Migrations.Length; current++)
        {
            // If the SQL or its After step throws, tx is disposed without Commit and rolls back.
            // user_version stays at the last fully applied step, and the exception leaves the
            // constructor.
            using var tx = c.BeginTransaction();
            c.Execute(Migrations[current].Sql, transaction: tx);
            // After runs on the same transaction, after the SQL, so it sees the new columns and
            // tables. Its writes commit or roll back together with them.
            Migrations[current].After?.Invoke(c, tx);
            // The literal carries the number; the PRAGMA accepts no parameter.
            c.Execute($"PRAGMA user_version = {current + 1};", transaction: tx);
            tx.Commit();
        }
    }

    /// <summary>
    /// Only filled by SELECTs that name these four columns. Path and Title default to empty so they
    /// are never null in C#.
    /// </summary>
    private sealed class SongPathRow
    {
        public long Id { get; init; }
        public string Path { get; init; } = "";
        public string? Artist { get; init; }
        public string Title { get; init; } = "";
    }

    // A row whose artist or title equals what the filename yields, or is a bracketed
    // placeholder, is flagged as named from the file; mtime = 0 marks it for re-indexing.
    private static void MarkNamesFromFile(SqliteConnection c, SqliteTransaction tx)
    {
        // The rows are read completely into a list before any UPDATE runs on the same connection
        // and transaction.
        foreach (var r in c.Query<SongPathRow>(
                     "SELECT id, path, artist, title FROM songs", transaction: tx).AsList())
        {
            // Artist may be null on either side. Two nulls compare equal here and count as a
            // match.
            var (artist, title) = FilenameMetadata.Parse(r.Path);
            bool artistFromFile = r.Artist == artist || NameNotFromFile(r.Artist);
            bool titleFromFile = r.Title == title || NameNotFromFile(r.Title);
            // Rows that match neither way are left untouched, mtime included.
            if (artistFromFile || titleFromFile)
            {
                // Setting mtime to 0 marks the song for re-indexing.
                c.Execute("UPDATE songs SET artist_from_file = @artistFromFile, "
                        + "title_from_file = @titleFromFile, mtime = 0 WHERE id = @Id",
                        new { r.Id, artistFromFile, titleFromFile }, tx);
            }
        }
    }

    // <…> marks a name no reading produced.
    internal static bool NameNotFromFile(string? s)
        => s is not null && s.StartsWith('<') && s.EndsWith('>');

    /// <summary>
    /// Runs inside migration 2, right after songs_fts was dropped and recreated empty. Every song
    /// therefore gets exactly one index row here.
    /// </summary>
    private static void FillFolderAndSearch(SqliteConnection c, SqliteTransaction tx)
    {
        // One row per song: the folder column first, then the song's row in the rebuilt
        // search index. Both commands are prepared once and reused for every song.
        var rows = c.Query<SongPathRow>(
            "SELECT id, path, artist, title FROM songs", transaction: tx).AsList();

        using var update = c.CreateCommand();
        update.Transaction = tx;
        update.CommandText = "UPDATE songs SET folder = $folder WHERE id = $id";
        var updateFolder = update.Parameters.Add("$folder", SqliteType.Text);
        var updateId = update.Parameters.Add("$id", SqliteType.Integer);

        using var insert = c.CreateCommand();
        insert.Transaction = tx;
        // rowid is set to the song's id, so a search hit's rowid is the songs.id it belongs to.
        insert.CommandText = "INSERT INTO songs_fts(rowid, artist, title, filename, folder) "
            + "VALUES ($id, $artist, $title, $filename, $folder)";
        var insertId = insert.Parameters.Add("$id", SqliteType.Integer);
        var insertArtist = insert.Parameters.Add("$artist", SqliteType.Text);
        var insertTitle = insert.Parameters.Add("$title", SqliteType.Text);
        var insertFileName = insert.Parameters.Add("$filename", SqliteType.Text);
        var insertFolder = insert.Parameters.Add("$folder", SqliteType.Text);

        foreach (var r in rows)
        {
            // The folder is derived once and used twice: raw in the songs column, and passed
            // through SearchFolder for the index.
            var folder = LibraryPaths.FolderOf(r.Path);
            updateFolder.Value = folder;
            updateId.Value = r.Id;
            update.ExecuteNonQuery();

            insertId.Value = r.Id;
            // A null artist is indexed as an empty string.
            insertArtist.Value = r.Artist ?? "";
            insertTitle.Value = r.Title;
            insertFileName.Value = LibraryPaths.SearchFileName(r.Path);
            insertFolder.Value = LibraryPaths.SearchFolder(folder);
            insert.ExecuteNonQuery();
        }
    }
}
