using Microsoft.Data.Sqlite;
using ZALNEVIK.Core.Data;

namespace ZALNEVIK.Tests.Core;

/// <summary>A library database in a temp folder of its own; songs go in through SongRepository.UpsertBatch.</summary>
public sealed class TempLibrary : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("zalnevik-data-").FullName;
    public Database Db { get; }
    public SongRepository Songs { get; }

    public TempLibrary()
    {
        Db = new Database(Path.Combine(Dir, "library.db"));
        Songs = new SongRepository(Db);
    }

    /// <summary>Puts one song in (path under this folder's songs/ unless <paramref name="fileName"/> has a folder) and returns its id.</summary>
    public long AddSong(string artist, string title, string? fileName = null)
    {
        string path = Path.Combine(Dir, "songs", fileName ?? $"{artist} - {title}.mp3");
        Songs.UpsertBatch([new SongRecord(path, null!, null!, SongKind.UsltLrc, artist, title,
            215_600, 4_000_000, 1, Path.GetFileNameWithoutExtension(path).ToLowerInvariant())]);
        return Songs.GetByPath(path)!.Id;
    }

    public void Dispose()
    {
        using (var c = Db.Open()) SqliteConnection.ClearPool(c);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
