/*
 * Checks SungStats ranking and counts against a temp library, recording plays by moving queue
 * entries to Playing and then calling FinishPlaying. SungStats reads the mutable now field through
 * its clock, so a test moves time by assigning it. Sing advances it a minute before each play, so
 * no two plays share a time.
 */
using ZALNEVIK.Core.Data;

namespace ZALNEVIK.Tests.Core;

public sealed class StatsTests : IDisposable
{
    private readonly TempLibrary lib = new();
    private readonly QueueRepository queue;
    private readonly SungStats stats;
    private readonly long one, two;
    private DateTime now = new(2024, 8, 31, 20, 0, 0);

    public StatsTests()
    {
        queue = new QueueRepository(lib.Db);
        stats = new SungStats(lib.Db, queue, () => now);
        one = lib.AddSong("Ann", "One");
        two = lib.AddSong("Bob", "Two");
    }

    public void Dispose() => lib.Dispose();

    /// <summary>A song goes on stage and its playback ends, a minute after the last one.</summary>
    private void Sing(long song)
    {
        // Distinct play times give the tie rule in Equal_counts_rank_the_latest_play_first
        // something to order by.
        now = now.AddMinutes(1);
        long id = queue.Add("Ann", song, QueueRepository.SourceManager);
        queue.SetStatus(id, QueueStatus.Playing);
        queue.FinishPlaying();
    }

    [Fact]
    public void Sung_songs_are_counted_and_ranked()
    {
        Sing(one);
        Sing(two);
        Sing(one);

        var top = stats.Top(null, 10);

        Assert.Equal(new[] { ("One", 1, 2), ("Two", 2, 1) }, top.Select(s => (s.Song.Title, s.Rank, s.Times)));
        // Summary gives two songs and three plays here.
        Assert.Equal((2, 3), stats.Summary(null));
    }

    [Fact]
    public void Equal_counts_rank_the_latest_play_first()
    {
        Sing(two);
        Sing(one);

        // A limit of 0 returns every ranked song.
        Assert.Equal(new[] { "One", "Two" }, stats.Top(null, 0).Select(s => s.Song.Title));
        Assert.Equal("One", Assert.Single(stats.Top(null, 1)).Song.Title);
    }

    [Fact]
    public void Range_leaves_out_older_plays()
    {
        now = new DateTime(2024, 1, 10, 20, 0, 0);
        Sing(one);
        now = new DateTime(2024, 8, 31, 20, 0, 0);
        Sing(two);

        long? since = stats.Since(6, StatsUnit.Months);

        // The second play is at 20:01 on 31 August; six months back lands on 29 February, the last
        // day of that month in 2024, taken as local time and given in Unix milliseconds.
        Assert.Equal(new DateTimeOffset(new DateTime(2024, 2, 29, 20, 1, 0)).ToUnixTimeMilliseconds(), since);
        Assert.Equal("Two", Assert.Single(stats.Top(since, 10)).Song.Title);
        Assert.Equal((1, 1), stats.Summary(since));
        // An amount of 0 gives null, the same no-lower-bound value the other tests pass for all
        // time.
        Assert.Null(stats.Since(0, StatsUnit.Years));
    }

    [Fact]
    public void Plays_of_every_copy_count_under_the_present_one()
    {
        long copy = lib.AddSong("Ann", "One", Path.Combine("old", "Ann - One.mp3")); // same content
        lib.Songs.SetMissing([copy], true);
        Sing(one);
        Sing(copy);

        var top = Assert.Single(stats.Top(null, 10));

        // Both plays count under the id of the song that is not missing.
        Assert.Equal((one, 2), (top.Song.Id, top.Times));
    }
}
