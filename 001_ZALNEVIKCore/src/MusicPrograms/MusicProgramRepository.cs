using Dapper;
using ZALNEVIK.Core.Data;

namespace ZALNEVIK.Core.MusicPrograms;

/// <summary>Programmi musicali (uno per playlist) e luoghi, nel database della libreria.</summary>
public sealed class MusicProgramRepository(Database db)
{
    /// <summary>Il programma della playlist, con il luogo scelto; null se non c'è.</summary>
    public (long? VenueId, MusicProgramData Data)? Load(long playlistId)
    {
        using var c = db.Open();
        const string sql = "SELECT venue_id, data FROM music_programs WHERE playlist_id = @playlistId";
        var row = c.Query<(long? VenueId, string? Data)>(sql, new { playlistId }).FirstOrDefault();
        return row.Data is { } data ? (row.VenueId, MusicProgramData.FromJson(data)) : null;
    }

    /// <summary>Scrive il programma della playlist, creandolo se manca.</summary>
    public void Save(long playlistId, long? venueId, MusicProgramData data)
    {
        using var c = db.Open();
        const string sql = """
            INSERT INTO music_programs(playlist_id, venue_id, data, updated_at)
            VALUES (@playlistId, @venueId, @data, @now)
            ON CONFLICT(playlist_id) DO UPDATE SET venue_id = excluded.venue_id, data = excluded.data,
                updated_at = excluded.updated_at
            """;
        c.Execute(sql, new { playlistId, venueId, data = data.ToJson(), now = Database.Now() });
    }

    public void Delete(long playlistId)
    {
        using var c = db.Open();
        c.Execute("DELETE FROM music_programs WHERE playlist_id = @playlistId", new { playlistId });
    }

    /// <summary>Tutti i programmi, con il nome della playlist e il luogo.</summary>
    public List<MusicProgramEntry> All()
    {
        using var c = db.Open();
        const string sql = """
            SELECT m.playlist_id, p.name, m.data, v.id, v.data FROM music_programs m
            JOIN playlists p ON p.id = m.playlist_id
            LEFT JOIN venues v ON v.id = m.venue_id
            """;
        return c.Query<(long PlaylistId, string Name, string Data, long? VenueId, string? VenueData)>(sql)
            .Select(r => new MusicProgramEntry
            {
                PlaylistId = r.PlaylistId, PlaylistName = r.Name, Data = MusicProgramData.FromJson(r.Data),
                Venue = r.VenueId is { } id ? WithId(Venue.FromJson(r.VenueData!), id) : null,
            }).AsList();
    }

    /// <summary>I luoghi, per nome.</summary>
    public List<Venue> Venues()
    {
        using var c = db.Open();
        return c.Query<(long Id, string Data)>("SELECT id, data FROM venues ORDER BY name COLLATE NOCASE")
            .Select(r => WithId(Venue.FromJson(r.Data), r.Id)).AsList();
    }

    /// <summary>Salva il luogo (nuovo se Id è 0) e ne restituisce l'id.</summary>
    public long SaveVenue(Venue venue)
    {
        using var c = db.Open();
        if (venue.Id == 0)
            venue.Id = c.ExecuteScalar<long>("INSERT INTO venues(name, data) VALUES (@name, @data) RETURNING id",
                new { name = venue.Name, data = venue.ToJson() });
        else
            c.Execute("UPDATE venues SET name = @name, data = @data WHERE id = @id",
                new { id = venue.Id, name = venue.Name, data = venue.ToJson() });
        return venue.Id;
    }

    /// <summary>Elimina il luogo; false se un programma lo usa ancora.</summary>
    public bool DeleteVenue(long id)
    {
        using var c = db.Open();
        if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM music_programs WHERE venue_id = @id", new { id }) > 0)
            return false;
        c.Execute("DELETE FROM venues WHERE id = @id", new { id });
        return true;
    }

    private static Venue WithId(Venue venue, long id)
    {
        venue.Id = id;
        return venue;
    }
}
