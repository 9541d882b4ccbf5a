/*
 * Tests the singing battle on a temporary library: singers register from their phones into the
 * queue, are approved, and are voted on with one to three stars before BattleRepository ranks
 * them. The clock field is the repository's time source, so tests pass deadlines by adding
 * milliseconds to it. Running builds the usual starting state, two approved remote entries with
 * voting open, and most tests begin from it.
 */
using ZALNEVIK.Core.Data;

namespace ZALNEVIK.Tests.Core;

public sealed class BattleTests : IDisposable
{
    private const string Remote = QueueRepository.SourceRemote;
    private readonly TempLibrary lib = new();
    private readonly QueueRepository queue;
    private readonly BattleRepository battle;
    private readonly long song;
    /// <summary>
    /// Unix milliseconds, moved forward by hand to pass deadlines.
    /// </summary>
    private long clock = 1_700_000_000_000;

    public BattleTests()
    {
        queue = new QueueRepository(lib.Db);
        // The lambda reads the field on every call, so later changes to clock reach the
        // repository.
        battle = new BattleRepository(lib.Db, queue, () => clock);
        song = lib.AddSong("Ann", "One");
    }

    public void Dispose() => lib.Dispose();

    /// <summary>Two singers registered from their phones and approved, and the battle running.</summary>
    private (long Ann, long Bob) Running()
    {
        battle.OpenRegistration(maxEntries: 4, minutes: 10);
        long ann = queue.Add("Ann", song, Remote, "phone-a");
        long bob = queue.Add("Bob", song, Remote, "phone-b");
        queue.Approve(ann);
        queue.Approve(bob);
        battle.Start();
        return (ann, bob);
    }

    [Fact]
    public void Battle_registers_votes_and_ranks()
    {
        long evening = queue.Add("Eve", song, QueueRepository.SourceManager);
        battle.OpenRegistration(maxEntries: 3, minutes: 10);
        Assert.True(battle.RegistrationOpen);
        long ann = queue.Add("Ann", song, Remote, "phone-a");
        long bob = queue.Add("Bob", song, Remote, "phone-b");
        // While registration is open Active lists only battle entries; the manager's entry comes
        // back at Close.
        Assert.Equal(new[] { ann, bob }, queue.Active().Select(e => e.Id)); // the battle has its own line
        // Three seats, two taken, one free.
        Assert.Equal(1, battle.FreeSeats());
        Assert.True(battle.HasEntry("phone-b"));
        queue.Approve(ann);
        queue.Approve(bob);

        battle.Start();
        Assert.True(battle.VotingOpen);
        // One voter may give different star counts to different entries.
        Assert.Null(battle.Vote("phone-c", "127.0.0.3", "Carl", bob, 3));
        Assert.Null(battle.Vote("phone-c", "127.0.0.3", "Carl", ann, 2));
        // Another phone on the same IP is refused while the IP check is on.
        Assert.Equal("ip_used", battle.Vote("phone-d", "127.0.0.3", "Dora", ann, 3));
        Assert.Null(battle.Vote("phone-d", "127.0.0.4", "Dora", ann, 1));

        var ranking = battle.Ranking();
        // The second entry has 3 stars from one voter and the first 2+1 = 3 from two; the tie goes
        // to the entry holding a three.
        Assert.Equal(new[] { (bob, 1, 3), (ann, 2, 3) }, ranking.Select(r => (r.Entry.Id, r.Position, r.Stars)));
        // One IP refusal counted, and two distinct voters.
        Assert.Equal((1, 2), (battle.IpRefusals, battle.Voters()));
        battle.Close();
        // Close takes the battle entries out of the active list and brings the manager's entry
        // back.
        Assert.Equal(new[] { evening }, queue.Active().Select(e => e.Id));
    }

    [Theory]
    [InlineData("phone-x", "127.0.0.9", "Xena", 4, "bad_stars")]
    [InlineData("phone-x", "127.0.0.9", "  ", 1, "bad_name")]
    [InlineData("phone-a", "127.0.0.9", "Xena", 1, "own_entry")]  // the singer's own phone
    [InlineData("phone-x", "127.0.0.9", "ÀNN", 1, "own_entry")]   // or the singer's name
    [InlineData("phone-x", "127.0.0.9", "carl", 1, "name_taken")] // another phone on another IP
    [InlineData("phone-c", "127.0.0.3", "Other", 1, "name_locked")]
    [InlineData("phone-x", "127.0.0.3", "Xena", 1, "ip_used")]
    [InlineData("phone-x", "127.0.0.3", "Carl", 1, null)]         // the same person's second phone
    public void Vote_is_refused_by_its_rules(string device, string ip, string name, int stars, string? refusal)
    {
        var (ann, bob) = Running();
        // A first vote is cast so that device, IP and name conflicts can be tried against it.
        battle.Vote("phone-c", "127.0.0.3", "Carl", bob, 1);

        // Null means the vote counted, otherwise the refusal code; a name that differs from a
        // singer's only in case and accents counts as that singer's own.
        Assert.Equal(refusal, battle.Vote(device, ip, name, ann, stars));
    }

    [Fact]
    public void Vote_is_refused_for_an_unknown_entry_and_the_ip_rule_can_be_lifted()
    {
        var (ann, bob) = Running();
        battle.Vote("phone-c", "127.0.0.3", "Carl", bob, 1);
        Assert.Equal("not_found", battle.Vote("phone-x", "127.0.0.9", "Xena", 999, 1));

        battle.SetCheckIp(false);
        // With the IP check off the same IP is accepted, but the name is then held by the phone
        // that used it.
        Assert.Null(battle.Vote("phone-x", "127.0.0.3", "Xena", ann, 1));
        Assert.Equal("name_taken", battle.Vote("phone-y", "127.0.0.3", "Xena", ann, 1));
    }

    [Fact]
    public void One_voter_gives_each_star_count_once_and_zero_withdraws()
    {
        var (ann, bob) = Running();

        battle.Vote("phone-c", "127.0.0.3", "Carl", ann, 3);
        // A voter gives each star count to one entry only: three stars for the second entry take
        // them from the first.
        battle.Vote("phone-c", "127.0.0.3", "Carl", bob, 3); // the three stars move to Bob
        Assert.Equal(new Dictionary<long, int> { [bob] = 3 }, battle.Ballot("phone-c").Stars);

        // Zero stars withdraws the vote; with none left the voter no longer counts.
        battle.Vote("phone-c", "127.0.0.3", "Carl", bob, 0);
        Assert.Empty(battle.Ballot("phone-c").Stars);
        Assert.Equal(0, battle.Voters());
    }

    [Fact]
    public void Deadlines_close_registration_and_voting()
    {
        battle.OpenRegistration(maxEntries: 2, minutes: 1);
        Assert.True(battle.RegistrationOpen);
        // Exactly one minute reaches the deadline and closes registration.
        clock += 60_000;
        Assert.False(battle.RegistrationOpen);

        long ann = queue.Add("Ann", song, Remote, "phone-a");
        queue.Approve(ann);
        battle.Start();
        // Once singing ends, voting stays open for two more minutes.
        battle.EndSinging(minutes: 2);
        Assert.Null(battle.Vote("phone-c", "127.0.0.3", "Carl", ann, 2)); // still voting after the singing
        clock += 120_000;
        Assert.Equal("voting_closed", battle.Vote("phone-c", "127.0.0.3", "Carl", ann, 3));
    }

    [Fact]
    public void Ranking_breaks_ties_by_threes_then_twos_and_shares_true_ties()
    {
        var entries = Enumerable.Range(1, 4).Select(i => new QueueEntry { Id = i }).ToList();
        (long, int)[] votes = [(1, 3), (2, 2), (2, 1), (3, 1), (3, 1), (3, 1), (4, 3)];

        // Totals: entry 1 has 3, entry 2 has 2+1, entry 3 has 1+1+1, entry 4 has 3.
        var rank = BattleRanking.Rank(entries, votes);

        // All have 3 stars: 1 and 4 with a three (tied, stage order), then 2 with a two, then 3.
        Assert.Equal(new[] { (1L, 1), (4L, 1), (2L, 3), (3L, 4) }, rank.Select(r => (r.Entry.Id, r.Position)));
    }
}
