using System.Data;
using Dapper;
using ZALNEVIK.Core.Data;

namespace ZALNEVIK.Core.Presentations;

/// <summary>Stored presentations in the library database — one document each.</summary>
public sealed class PresentationRepository(Database db)
{
    /// <summary>The list, by name — the document itself isn't read for the list.</summary>
    public List<PresentationInfo> List()
    {
        // Only the light columns are read, so listing never pays for parsing each stored document.
        using var c = db.Open();
        const string sql = """
            SELECT id, name, playlist_id, updated_at FROM presentations
            ORDER BY name COLLATE NOCASE
            """;
        return c.Query<PresentationInfo>(sql).AsList();
    }

    /// <summary>
    /// The document under the id — empty when the row is gone.
    /// </summary>
    public PresentationData Load(long id)
    {
        using var c = db.Open();
        const string sql = "SELECT data FROM presentations WHERE id = @id";
        var json = c.ExecuteScalar<string?>(sql, new { id });
        // A missing row yields a fresh empty document instead of null, so callers never have to
        // check.
        return json == null ? new PresentationData() : PresentationData.FromJson(json);
    }

    /// <summary>A name no other presentation uses — "Name (2)", "Name (3)" …</summary>
    public string FreeName(string name, long? except = null)
    {
        name = name.Trim();
        // The presentation being renamed is left out, so keeping its own name, or changing only
        // its case, does not count as a clash.
        var taken = List().Where(p => p.Id != except).Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name))
            return name;

        // There are only finitely many names, so some suffix is always free and the loop ends. If
        // "Talk" and "Talk (2)" are taken, the result is "Talk (3)".
        for (var n = 2; ; n++)
        {
            var candidate = $"{name} ({n})";
            if (!taken.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>A new presentation — the id back.</summary>
    public long Create(string name, long? playlistId, PresentationData data)
    {
        using var c = db.Open();
        const string sql = """
            INSERT INTO presentations(name, playlist_id, data, updated_at)
            VALUES (@name, @playlistId, @data, @now) RETURNING id
            """;
        // The name is made unique before the insert. Two creates that overlap can still both pick
        // the same free name.
        return c.ExecuteScalar<long>(sql, new { name = FreeName(name), playlistId, data = data.ToJson(), now = Database.Now() });
    }

    /// <summary>The document under the id, rewritten whole.</summary>
    public void Save(long id, long? playlistId, PresentationData data)
    {
        using var c = db.Open();
        const string sql = """
            UPDATE presentations SET playlist_id = @playlistId, data = @data, updated_at = @now
            WHERE id = @id
            """;
        c.Execute(sql, new { id, playlistId, data = data.ToJson(), now = Database.Now() });
    }

    /// <summary>Renamed — a name already taken gets the next free "(2)" behind it; the name as given back.</summary>
    public string Rename(long id, string name)
    {
        // Uniqueness is settled before the connection opens, because FreeName opens a connection
        // of its own through List.
        name = FreeName(name, id);
        using var c = db.Open();
        const string sql = "UPDATE presentations SET name = @name, updated_at = @now WHERE id = @id";
        c.Execute(sql, new { id, name, now = Database.Now() });
        return name;
    }

    /// <summary>Removes the presentation under the id.</summary>
    public void Delete(long id)
    {
        using var c = db.Open();
        c.Execute("DELETE FROM presentations WHERE id = @id", new { id });
    }
}
