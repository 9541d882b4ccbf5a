/*
 * Exercises the playlist repository and the playlist backup, each test against its own temporary
 * library. TempLibrary supplies the database and the songs, PlaylistRepository is built over its
 * Db, and Dispose releases the library after each test. The tests cover reordering and removal,
 * the single shared playlist, pitch defaults taken from song metadata, the one-per-day singers
 * list, and export followed by import into a second library, where songs are matched either by
 * file name or by artist and title.
 */
using ZALNEVIK.Core.Backup;
using ZALNEVIK.Core.Data;

namespace ZALNEVIK.Tests.Core;

public sealed class PlaylistTests : IDisposable
{
    private readonly TempLibrary lib = new();
    private readonly PlaylistRepository playlists;

    public PlaylistTests() => playlists = new PlaylistRepository(lib.Db);

    public void Dispose() => lib.Dispose();

    /// <summary>
    /// Returns the titles in the repository's item order, which the ordering tests compare.
    /// </summary>
    private List<string> Titles(long id) => playlists.Items(id).Select(i => i.Song.Title).ToList();

    [Fact]
    public void Playlist_is_built_reordered_and_trimmed()
    {
        // The name is stored trimmed, as the List assertion at the end shows.
        long list = playlists.Create("  Friday  ");
        long one = playlists.AddSong(list, lib.AddSong("Ann", "One"));
        playlists.AddSong(list, lib.AddSong("Bob", "Two"));
        long three = playlists.AddSong(list, lib.AddSong("Cid", "Three"));

        // Moving the last of three items up by one gives One, Three, Two; removing One then leaves
        // Three, Two.
        playlists.Move(list, three, -1);
        playlists.RemoveItem(one);

        Assert.Equal(new[] { "Three", "Two" }, Titles(list));
        var info = Assert.Single(playlists.List());
        Assert.Equal(("Friday", 2), (info.Name, info.ItemCount));
    }

    [Theory]
    [InlineData(0, -1)] // first item up
    [InlineData(2, 1)]  // last item down
    public void Move_past_either_end_changes_nothing(int index, int delta)
    {
        long list = playlists.Create("L");
        var items = new[] { "A", "B", "C" }.Select(t => playlists.AddSong(list, lib.AddSong("X", t))).ToList();

        // A move that would go past the first or last position leaves the order as it was and does
        // not wrap around.
        playlists.Move(list, items[index], delta);

        Assert.Equal(new[] { "A", "B", "C" }, Titles(list));
    }

    [Fact]
    public void Only_one_playlist_is_shared_at_a_time()
    {
        long a = playlists.Create("A"), b = playlists.Create("B");

        // Sharing b unshares a, so SharedPlaylistId reports only the playlist shared last;
        // unsharing b leaves no playlist shared.
        playlists.SetShared(a, true);
        playlists.SetShared(b, true);
        Assert.Equal(b, playlists.SharedPlaylistId());
        Assert.False(playlists.List().Single(p => p.Id == a).IsShared);

        playlists.SetShared(b, false);
        Assert.Null(playlists.SharedPlaylistId());
    }

    [Fact]
    public void Added_song_takes_its_saved_pitch_unless_one_is_given()
    {
        long song = lib.AddSong("Ann", "One");
        // Pitch -2 is saved against the song's content key, and AddSong uses it when it is called
        // without a pitch.
        new SongMetaRepository(lib.Db).SetPitch(lib.Songs.Get(song)!.ContentKey, -2);
        long list = playlists.Create("L");

        long saved = playlists.AddSong(list, song);
        long given = playlists.AddSong(list, song, 3);

        Assert.Equal(-2, playlists.GetPitch(saved));
        Assert.Equal(3, playlists.GetPitch(given));
    }

    [Fact]
    public void Singers_playlist_is_one_per_day()
    {
        var first = playlists.EnsureSingersPlaylist("2024-05-01", "Singers 2024-05-01");
        var again = playlists.EnsureSingersPlaylist("2024-05-01", "Singers 2024-05-01");

        Assert.True(first.Created);
        Assert.Equal((first.Id, false), again);
    }

    [Fact]
    public void Backup_exported_here_is_imported_into_a_fresh_library()
    {
        long list = playlists.Create("Friday");
        long one = playlists.AddSong(list, lib.AddSong("Ann", "One"));
        playlists.AddSong(list, lib.AddSong("Bob", "Two"));
        playlists.AddSong(list, lib.AddSong("Cid", "Gone"));
        playlists.SetPitch(one, 3);
        playlists.Create("Other");
        // Only "Friday" is exported, so count is 1 and "Other" stays behind.
        var (json, count) = new PlaylistBackup(lib.Songs, playlists, new SongMetaRepository(lib.Db)).Export([list]);

        using var fresh = new TempLibrary();
        // In the fresh library "One" lies in a different folder and "two" has a differently named
        // file; "Gone" has no match at all.
        fresh.AddSong("Ann", "One", Path.Combine("elsewhere", "Ann - One.mp3")); // found by file name
        fresh.AddSong("bob", "two", "02 two.mp3");                               // found by artist and title
        var target = new PlaylistRepository(fresh.Db);
        var backup = new PlaylistBackup(fresh.Songs, target, new SongMetaRepository(fresh.Db));
        var result = backup.Import(json);

        Assert.Equal(1, count);
        // The middle figure is 2 here and 0 on the re-import below, in step with two items added
        // the first time and none the second; the third stays 1, with "Gone" left unmatched.
        Assert.Equal(new ImportResult(1, 2, 1), result);
        var imported = Assert.Single(target.List());
        Assert.Equal("Friday", imported.Name);
        // Pitch 3, set on the exported item, travels with it; "two" keeps the fresh library's
        // lowercase title and pitch 0.
        Assert.Equal(new[] { ("One", 3), ("two", 0) }, target.Items(imported.Id).Select(i => (i.Song.Title, i.Pitch)));
        // A second import merges into the same playlist and adds nothing new.
        Assert.Equal(new ImportResult(1, 0, 1), backup.Import(json));
        Assert.Equal(2, target.Items(imported.Id).Count);
    }

    [Fact]
    public void Import_skips_unnamed_playlists_and_clamps_pitch()
    {
        lib.AddSong("Ann", "One");
        var backup = new PlaylistBackup(lib.Songs, playlists, new SongMetaRepository(lib.Db));
        const string json = """
            {"version":"1.2.0","playlists":[
              {"name":" ","items":[{"title":"One","artist":"Ann","fileUri":"x/Ann - One.mp3"}]},
              {"name":"Loud","items":[{"title":"One","artist":"Ann","pitchOffset":15,"fileUri":"file:///c:/k/Ann%20-%20One.mp3"}]}]}
            """;

        // The playlist whose name is blank is skipped; "Loud" is imported, with its song found
        // through the URL-encoded file name.
        Assert.Equal(new ImportResult(1, 1, 0), backup.Import(json));
        var list = Assert.Single(playlists.List());
        // A pitchOffset of 15 is clamped to 12.
        Assert.Equal(12, playlists.Items(list.Id).Single().Pitch);
    }
}
