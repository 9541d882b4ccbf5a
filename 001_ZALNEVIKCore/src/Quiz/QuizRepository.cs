using System.Text.Json;
using Dapper;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Core.Quiz;

/// <summary>The quiz file's layout and general data, and each row's editing: kind, option, fine start.</summary>
public sealed class QuizRepository
{
    /// <summary>
    /// Opened per call and disposed at once, so every method runs on its own connection.
    /// </summary>
    private readonly Database _db;

    public QuizRepository(Database db) => _db = db;

    // — The quizzes file —

    public List<QuizInfo> List()
    {
        using var cn = _db.Open();
        // Sorted case-insensitively, the way FreeName compares names.
        return [.. cn.Query<QuizInfo>("SELECT id, name, playlist_id, updated_at FROM quizzes ORDER BY name COLLATE NOCASE")];
    }

    /// <summary>Reads the layout and the general data of one quiz.</summary>
    public QuizSettings Load(long id)
    {
        using var cn = _db.Open();
        // No row gives null, and that null goes on to FromJson as it is.
        string? json = cn.ExecuteScalar<string>("SELECT data FROM quizzes WHERE id = @id", new { id });
        return QuizSettings.FromJson(json);
    }

    /// <summary>A name that doesn't repeat another one, adding " (n)" when it does.</summary>
    public string FreeName(string name, long? except = null)
    {
        // Trimmed first, so "Pop " and "Pop" count as one name.
        name = name.Trim();
        // Ignores the quiz being renamed, so keeping its own name doesn't turn it into "Pop (2)".
        var taken = List().Where(q => q.Id != except).Select(q => q.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name))
            return name;

        // Starts at 2: with "Pop" and "Pop (2)" taken, the answer is "Pop (3)".
        for (int n = 2; ; n++)
            if (!taken.Contains($"{name} ({n})"))
                return $"{name} ({n})";
    }

    /// <summary>A brand new quiz file; the name jumps in ascending order when it repeats another one.</summary>
    public long Create(string name, long? playlistId, QuizSettings settings)
    {
        using var cn = _db.Open();
        // Rows must hold the id RETURNING gives back; without it the scalar is not the new quiz's
        // id.
        return cn.ExecuteScalar<long>(
            "INSERT INTO quizzes(name, playlist_id, data, updated_at) VALUES (@name, @playlistId, @data, @now) RETURNING id",
            new { name = FreeName(name), playlistId, data = settings.ToJson(), now = Database.Now() });
    }

    /// <summary>
    /// The name stays as it is: only Rename changes it, through FreeName.
    /// </summary>
    public void Save(long id, long? playlistId, QuizSettings settings)
    {
        using var cn = _db.Open();
        cn.Execute("UPDATE quizzes SET playlist_id = @playlistId, data = @data, updated_at = @now WHERE id = @id",
            new { id, playlistId, data = settings.ToJson(), now = Database.Now() });
    }

    public string Rename(long id, string name)
    {
        name = FreeName(name, except: id);
        using var cn = _db.Open();
        cn.Execute("UPDATE quizzes SET name = @name, updated_at = @now WHERE id = @id", new { id, name, now = Database.Now() });
        return name;
    }

    public void Delete(long id)
    {
        using var cn = _db.Open();
        cn.Execute("DELETE FROM quizzes WHERE id = @id", new { id });
    }

    // — The quiz's songs editing one by one —

    /// <summary>
    /// Adds a proposed row for every item that has none yet; returns the rows
    /// of the given items, added and kept, in their order.
    /// </summary>
    public List<QuizRow> Align(long quizId, IReadOnlyList<long> itemIds, Func<long, QuizRow> propose)
    {
        // ToDictionary throws if one quiz has two rows for the same item.
        Dictionary<long, QuizRow> byItem = Rows(quizId).ToDictionary(r => r.ItemId);
        // Distinct so a repeated item gets one proposed row, not two inserts.
        List<QuizRow> added = [.. itemIds.Where(i => !byItem.ContainsKey(i)).Distinct().Select(i =>
        {
            QuizRow row = propose(i);
            // Set after propose, so the row belongs to the item whatever propose put there.
            row.ItemId = i;
            return row;
        })];

        using var cn = _db.Open();
        // A failed insert leaves none of the new rows behind; the ids already set on them are then
        // not in the file.
        using var tx = cn.BeginTransaction();       //  All or nothing
        foreach (QuizRow row in added)
            row.Id = cn.ExecuteScalar<long>(
                """
                INSERT INTO quiz_rows(quiz_id, item_id, kind, lyrics, start_ms, question, sentence, options, correct)
                VALUES (@quizId, @ItemId, @KindText, @Lyrics, @StartMs, @Question, @Sentence, @OptionsJson, @Correct) RETURNING id
                """, Params(row, quizId), tx);
        tx.Commit();

        // Only after Commit, so the dictionary holds no row the file lacks.
        foreach (QuizRow row in added)
            byItem[row.ItemId] = row;

        // Repeats in itemIds come back once, at their first place.
        return [.. itemIds.Distinct().Select(i => byItem[i])];
    }

    /// <summary>The quiz's songs with their strips and answers — not the media or their metadata.</summary>
    public List<QuizRow> Rows(long quizId)
    {
        using var cn = _db.Open();
        return [.. cn.Query<RowDb>(
            """
            SELECT id, item_id, kind AS kind_text, lyrics, start_ms, question, sentence, options AS options_json, correct
            FROM quiz_rows WHERE quiz_id = @quizId
            """, new { quizId }).Select(r => r.ToRow())];
    }

    /// <summary>
    /// Params with quiz 0: the update matches on Id alone and never touches quiz_id.
    /// </summary>
    public void SaveRow(QuizRow row)
    {
        using var cn = _db.Open();
        cn.Execute(
            """
            UPDATE quiz_rows SET kind = @KindText, lyrics = @Lyrics, start_ms = @StartMs, question = @Question,
                     sentence = @Sentence, options = @OptionsJson, correct = @Correct
            WHERE id = @Id
            """, Params(row, 0));
    }

    /// <summary>The parameters of an insert or update of a row.</summary>
    private static object Params(QuizRow r, long quizId) => new
    {
        quizId, r.Id, r.ItemId, KindText = r.Kind.ToString(), r.Lyrics, r.StartMs, r.Question,
        r.Sentence, OptionsJson = JsonSerializer.Serialize(r.Options), r.Correct,
    };

    /// <summary>A row in its file: the enum as text, the options as JSON.</summary>
    private sealed class RowDb
    {
        public long Id { get; init; }
        public long ItemId { get; init; }
        public string KindText { get; init; } = "";
        public bool Lyrics { get; init; }
        public long StartMs { get; init; }
        public string Question { get; init; } = "";
        public string Sentence { get; init; } = "";
        public string OptionsJson { get; init; } = "[]";
        public int Correct { get; init; }

        /// <summary>
        /// An unknown kind text falls back to Other instead of failing the whole read.
        /// </summary>
        public QuizRow ToRow() => new()
        {
            Id = Id, ItemId = ItemId,
            Kind = Enum.TryParse(KindText, out QuizKind kind) ? kind : QuizKind.Other,
            Lyrics = Lyrics, StartMs = StartMs, Question = Question, Sentence = Sentence,
            Options = JsonSerializer.Deserialize<List<string>>(OptionsJson) ?? [],
            Correct = Correct,
        };
    }

    // ----- The game's moment to keep -----

    /// <summary>The round's state as saved — restored when the quiz is opened again.</summary>
    public string? LoadGame()
    {
        using var cn = _db.Open();
        // Takes whichever row comes first; SaveGame keeps a single one, with id 1.
        return cn.ExecuteScalar<string>("SELECT state FROM quiz_game");
    }

    /// <summary>Saves it to keep the game; null drops it. One round, hence one single row.</summary>
    public void SaveGame(string? state)
    {
        using var cn = _db.Open();
        // INSERT OR REPLACE on id 1 overwrites the saved round instead of adding a second.
        cn.Execute(state is null
            ? "DELETE FROM quiz_game"
            : "INSERT OR REPLACE INTO quiz_game(id, state) VALUES (1, @state)", new { state });
    }

    // — Songs for the quizzes, and substitutes when there are no more —

    /// <summary>Songs from the whole library, leaving out the given ones: their versions count as chosen.</summary>
    public List<long> RandomSongs(int count, QuizFormat format, IReadOnlyCollection<long>? exclude = null)
    {
        // Both conditions are SQL text spliced into the query, not parameters.
        string midi = MidiFile.SqlCondition("s.path"), video = VideoFile.SqlCondition("s.path");
        // Audio means neither MIDI nor video; any other format leaves the filter out.
        string byFormat = format switch
        {
            QuizFormat.Audio => $" AND NOT {midi} AND NOT {video}",
            QuizFormat.Midi => $" AND {midi}",
            QuizFormat.Video => $" AND {video}",
            _ => "",
        };
        using var cn = _db.Open();
        // MIN(id) per content_key keeps one copy of each content; excluding by content_key drops
        // every copy of an excluded song.
        return [.. cn.Query<long>(
            $"""
            SELECT s.id FROM songs s LEFT JOIN song_meta m ON m.content_key = s.content_key
            WHERE s.missing = 0 AND COALESCE(m.not_working, 0) = 0{byFormat}
              AND s.id IN (SELECT MIN(id) FROM songs WHERE missing = 0 GROUP BY content_key)
              AND NOT EXISTS (SELECT 1 FROM songs e WHERE e.id IN @exclude AND e.content_key = s.content_key)
            ORDER BY RANDOM() LIMIT @count
            """, new { count = Math.Max(0, count), exclude = exclude ?? [] })];
    }

    /// <summary>
    /// Distinct artist or title names for the filler options — empty ones
    /// and placeholders like '&lt; Artist &gt;' don't go.
    /// </summary>
    public List<string> NamePool(bool artists, int count = 200)
    {
        // The column comes from a fixed choice of two, never from the caller's text.
        string column = artists ? "artist" : "title";
        using var cn = _db.Open();
        return [.. cn.Query<string>(
            $"""
            SELECT {column} FROM (SELECT DISTINCT {column} FROM songs WHERE missing = 0 AND TRIM(COALESCE({column}, '')) <> ''
                      AND {column} NOT LIKE '<%>')
            ORDER BY RANDOM() LIMIT @count
            """, new { count })];
    }
}
