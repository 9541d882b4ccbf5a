/*
 * Tests the singing queue on a temporary library that holds one song. Each booking carries a
 * singer, the song and a source (remote or manager), and remote bookings also carry a device id.
 * Active returns the line in order, and the Sung event, recorded into the sung list, fires when a
 * playing entry is closed as done. The tests cover approval, calling a singer to the stage,
 * refusing names that other devices hold, deletion by a phone of its own requests, and the
 * handover when another entry starts playing.
 */
using ZALNEVIK.Core.Data;

namespace ZALNEVIK.Tests.Core;

public sealed class QueueTests : IDisposable
{
    private const string Remote = QueueRepository.SourceRemote, Manager = QueueRepository.SourceManager;
    private readonly TempLibrary lib = new();
    private readonly QueueRepository queue;
    private readonly long song;
    private readonly List<QueueEntry> sung = [];

    public QueueTests()
    {
        queue = new QueueRepository(lib.Db);
        song = lib.AddSong("Ann", "One");
        // Collects each entry the repository reports as sung, so the tests can check which entries
        // were sung and how many.
        queue.Sung += sung.Add;
    }

    public void Dispose() => lib.Dispose();

    private long[] Line() => queue.Active().Select(e => e.Id).ToArray();

    [Fact]
    public void Request_is_booked_approved_called_and_sung()
    {
        // The padded name is stored trimmed, as the last assertion checks.
        long ann = queue.Add(" Ann ", song, Remote, "phone-a");
        long bob = queue.Add("Bob", song, Remote, "phone-b");
        long staff = queue.Add("Cid", song, Manager);
        Assert.Equal(new[] { staff, ann, bob }, Line()); // the staff's booking is approved, ahead of the pending ones

        // Approving bob moves him ahead of ann, who is still pending.
        Assert.True(queue.Approve(bob));
        Assert.False(queue.Approve(bob)); // no longer pending
        Assert.Equal(new[] { staff, bob, ann }, Line());
        // Call only succeeds once the evening has started and only for the head of the approved
        // line.
        queue.SetStarted(true);
        Assert.True(queue.Call(staff));
        queue.SetStatus(staff, QueueStatus.Playing);
        // FinishPlaying closes the playing entry as Done and raises Sung for it once.
        queue.FinishPlaying();

        Assert.Equal(QueueStatus.Done, queue.Get(staff)!.Status);
        Assert.Equal(staff, Assert.Single(sung).Id);
        Assert.Equal(new[] { bob, ann }, Line());
        Assert.Equal(("Ann", "One"), (queue.Get(ann)!.Singer, queue.Get(ann)!.Title));
    }

    [Theory]
    [InlineData("ann", "phone-x", "singer_taken")]   // the name is another phone's
    [InlineData(" ÁNN  ", "phone-x", "singer_taken")] // case, accents and spaces do not make it new
    [InlineData("Annie", "phone-a", null)]           // all its requests pending: the phone may rename
    [InlineData("Bobby", "phone-b", "singer_locked")] // one of them approved: the phone keeps its name
    [InlineData("Bob", "phone-b", null)]
    [InlineData("Dan", "phone-x", null)]             // a rejected request holds no name
    public void Booking_is_refused_for_a_name_held_elsewhere(string singer, string device, string? refusal)
    {
        // Setup: Ann is pending on phone-a, Bob is approved on phone-b, and Dan is rejected on
        // phone-d.
        queue.Add("Ann", song, Remote, "phone-a");
        queue.Approve(queue.Add("Bob", song, Remote, "phone-b"));
        queue.SetStatus(queue.Add("Dan", song, Remote, "phone-d"), QueueStatus.Rejected);

        // Null means the booking is allowed; otherwise the refusal code is returned.
        Assert.Equal(refusal, queue.SingerRefused(singer, device));
    }

    [Fact]
    public void Phone_sees_and_deletes_only_its_own_waiting_requests()
    {
        long first = queue.Add("Ann", song, Remote, "phone-a");
        long second = queue.Add("Annie", song, Remote, "phone-a");
        long other = queue.Add("Bob", song, Remote, "phone-b");

        // The newest request comes first, since second was booked after first.
        var mine = queue.OfDevice("phone-a");
        Assert.Equal(new[] { second, first }, mine.Select(e => e.Id));
        Assert.All(mine, e => Assert.Equal("Annie", e.Singer)); // one name per phone for its pending requests

        Assert.False(queue.DeleteOwn(other, "phone-a"));
        Assert.True(queue.DeleteOwn(first, "phone-a"));
        // Once its request is playing, the phone can no longer delete it.
        queue.SetStatus(second, QueueStatus.Playing);
        Assert.False(queue.DeleteOwn(second, "phone-a"));
        // What remains is the playing request and the other phone's request; first was deleted.
        Assert.Equal(new[] { second, other }, Line());
    }

    [Fact]
    public void Call_needs_a_started_evening_and_the_head_of_the_line()
    {
        long ann = queue.Add("Ann", song, Manager);
        long bob = queue.Add("Bob", song, Manager);

        Assert.False(queue.Call(ann)); // evening not started
        queue.SetStarted(true);
        Assert.False(queue.Call(bob)); // not first
        Assert.True(queue.Call(ann));
        Assert.False(queue.Call(ann)); // already on screen

        queue.Move(ann, 1); // no longer first: the call drops
        Assert.Null(queue.CalledAtOf(ann));
        Assert.Equal(bob, queue.FirstApproved());
    }

    [Fact]
    public void Next_song_on_stage_closes_the_playing_one_and_a_rejected_one_is_not_sung()
    {
        long ann = queue.Add("Ann", song, Manager);
        long bob = queue.Add("Bob", song, Manager);

        queue.SetStatus(ann, QueueStatus.Playing);
        // Setting a second entry to Playing marks the first one Done and raises Sung for it.
        queue.SetStatus(bob, QueueStatus.Playing);
        Assert.Equal(QueueStatus.Done, queue.Get(ann)!.Status);
        Assert.Equal(ann, Assert.Single(sung).Id);

        // The rejection text is stored trimmed with reason Other, and FinishPlaying does not
        // report the rejected entry as sung, so the count stays at one.
        queue.SetStatus(bob, QueueStatus.Rejected, text: " too loud ");
        queue.FinishPlaying();
        var e = queue.Get(bob)!;
        Assert.Equal((QueueStatus.Rejected, RejectReason.Other, "too loud"), (e.Status, e.RejectReason, e.RejectText));
        Assert.Single(sung);
    }
}
