/*
 * Tests the presentation repository, the slide timeline and the presentation backup over a
 * temporary library. Show builds three slides together with a music map whose song "a" starts at
 * 10 s. SlideTimeline.Settle turns the slides into start times, writes the settled durations and
 * starts back into the slides, and reports any issues it finds.
 */
using Xunit;
using System.Text.Json;
using ZALNEVIK.Core.Backup;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Presentations;

namespace ZALNEVIK.Tests.Core;

public sealed class PresentationTests : IDisposable
{
    private readonly TempLibrary lib = new();
    private readonly PresentationRepository shows;

    public PresentationTests() => shows = new PresentationRepository(lib.Db);

    public void Dispose() => lib.Dispose();

    /// <summary>Two 5 s photos, then a message locked to 4 s into song "a", which starts at 10 s.</summary>
    private static (PresentationData Data, MusicMap Music) Show()
    {
        var data = new PresentationData
        {
            Slides =
            [
                new Slide { Kind = SlideKind.Photo, Path = "/p/one.jpg", DurationMs = 5000 },
                new Slide { Kind = SlideKind.Photo, Path = "/p/two.jpg", DurationMs = 5000 },
                new Slide { Kind = SlideKind.Message, Text = "Ciao", Locked = true, AnchorKey = "a", AnchorMs = 4000 },
            ],
        };
        // Song "a" begins at 10_000 ms, so an anchor 4000 ms into it falls at 14_000 ms on the
        // show's timeline.
        return (data, new MusicMap([new MusicSong("a", new SongSpan(60_000, null, null))], 0, startMs: 10_000));
    }

    [Fact]
    public void A_presentation_is_saved_loaded_and_its_timeline_settled()
    {
        var (data, music) = Show();
        long id = shows.Create("Wedding", null, data);
        var loaded = shows.Load(id);

        var layout = SlideTimeline.Settle(loaded, music);

        // The photos must fill 0 to 14_000 ms: the first keeps its 5000 ms, and the second runs
        // from 5000 ms for 9000 ms.
        Assert.Equal(new long[] { 0, 5000, 14_000 }, layout.Starts);
        Assert.Equal(9000, loaded.Slides[1].DurationMs);   // the spare time goes to the last free photo
        Assert.Equal(14_000, loaded.Slides[2].StartMs);
        Assert.Empty(layout.Issues);
    }

    [Fact]
    public void A_slide_locked_too_early_is_reported_overfull_and_a_lost_song_missing()
    {
        var (data, _) = Show();
        // Unlike the map in Show, this map is built without startMs.
        var music = new MusicMap([new MusicSong("a", new SongSpan(60_000, null, null))], 0);
        data.Slides[2].AnchorMs = 3000;   // under the 4 s the two photos can shrink to

        var overfull = SlideTimeline.Settle(data, music).Issues.Single();
        data.Slides[2].AnchorKey = "gone";
        // First is used rather than Single, because the unknown anchor song may produce more
        // issues than the one checked here.
        var missing = SlideTimeline.Settle(data, music).Issues.First();

        Assert.Equal((TimelineIssueKind.Overfull, 2), (overfull.Kind, overfull.SlideIndex));
        Assert.Equal((TimelineIssueKind.MissingSong, "gone"), (missing.Kind, missing.SongKey));
    }

    [Fact]
    public void A_presentation_travels_through_its_backup_file()
    {
        long id = shows.Create("Wedding", null, Show().Data);
        var playlists = new PlaylistRepository(lib.Db);
        var backup = new PresentationBackup(shows, playlists,
            new PlaylistBackup(lib.Songs, playlists, new SongMetaRepository(lib.Db)));

        // The show was created with a null playlist, so Import returns no list, and the copy gets
        // a " (2)" suffix because its name is already taken.
        var (copy, list) = backup.Import(backup.Export(id));

        Assert.Null(list);
        Assert.Equal(new[] { "Wedding", "Wedding (2)" }, shows.List().Select(p => p.Name));
        // Comparing the JSON of both shows checks that every slide field came through the trip.
        Assert.Equal(shows.Load(id).ToJson(), shows.Load(copy).ToJson());
        // A document whose format field holds another value is refused with a JsonException.
        Assert.Throws<JsonException>(() => backup.Import("""{"format":"other","presentation":{}}"""));
    }

    [Fact]
    public void Loading_drops_file_slides_without_a_path_and_clamps_the_rest()
    {
        // The photo slide has no path and is dropped; messageSize 99 and panX -4 are clamped to 20
        // and -1.0.
        var data = PresentationData.FromJson("""
            {"slides":[{"kind":"Photo"},{"kind":"Message","text":"x","messageSize":99,"panX":-4}]}
            """);
        var slide = Assert.Single(data.Slides);
        Assert.Equal((20, -1.0), (slide.MessageSize, slide.PanX));
    }
}
