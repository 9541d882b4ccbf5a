using System.Data;
using System.Globalization;
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ZALNEVIK.Core.Data;

/// <summary>
/// The survival contest - a second line of the queue in the same table, but a
/// game in its own right rather than a rider: registration is closed by its
/// deadline, not by a phase of its own.
/// </summary>
public sealed class BattleRepository
{
    public const int MaxName = 40;

    private readonly Database _db;
    private readonly QueueRepository _queue;
    private readonly Func<long> _now;
    private int _ipRefusals;
    private readonly Lock _lock = new();

    public BattleRepository(Database db, QueueRepository queue, Func<long>? now = null)
    {
        _db = db;
        _queue = queue;
        _now = now ?? Database.Now;
        using var c = db.Open();
        State = c.QuerySingle<BattleState>(
            "SELECT phase, max_entries, deadline, reveal_at, results_sent, check_ip FROM battle");
        queue.SetBattle(IsOn);
    }

    public event Action? Changed;
    public BattleState State { get; private set; }

    public string Phase => State.Phase;
    /// <summary>Anything but off - the game has a second line in the queue.</summary>
    public bool IsOn => Phase != "off";
    /// <summary>
    /// Clamped so a passed deadline reads as 0 rather than a negative number.
    /// </summary>
    public long RemainingMs => Math.Max(0, State.Deadline - _now());
    /// <summary>Registration open AND the time not up - the deadline is checked actively.</summary>
    public bool RegistrationOpen =>
        Phase == "registration" && RemainingMs > 0;
    /// <summary>Voting is good to go even while the song is playing - until the time is up.</summary>
    public bool VotingOpen =>
        Phase == "running" || (Phase == "voting" && RemainingMs > 0);
    /// <summary>Turn-downs for 'this IP has already voted' - for the showman.</summary>
    public int IpRefusals => _ipRefusals;

    public void OpenRegistration(int maxEntries, int minutes)
    {
        // A new registration is a fresh game: entries and voters of the previous
        // one go away, the tuning the showman set is kept.
        using (var c = _db.Open())
        using (var t = c.BeginTransaction())
        {
            c.Execute("DELETE FROM queue WHERE battle = 1", transaction: t);
            c.Execute("DELETE FROM battle_voters", transaction: t);
            t.Commit();
        }
        _ipRefusals = 0;
        // Only CheckIp carries over into a new game. At least one seat is kept, and zero or
        // negative minutes put the deadline at now, so registration is closed at once.
        Save(new BattleState
        {
            Phase = "registration",
            MaxEntries = Math.Max(1, maxEntries),
            Deadline = _now() + Math.Max(0, minutes) * 60_000L,
            CheckIp = State.CheckIp
        });
    }

    public void Start() => Save(With("running"));

    public void EndSinging(int minutes) => Save(With(
        "voting", deadline: _now() + Math.Max(0, minutes) * 60_000L));

    public void CloseVoting() => Save(With("closed"));

    public void ShowResults() => Save(With("results", revealAt: _now()));

    /// <summary>
    /// The current deadline and reveal time are passed through, because With would otherwise reset
    /// them to 0.
    /// </summary>
    public void SendResults() => Save(With(State.Phase, State.Deadline, State.RevealAt, resultsSent: true));

    public void Close() => Save(With("off"));

    /// <summary>
    /// Toggling the IP rule keeps the phase, its deadline and the reveal time unchanged.
    /// </summary>
    public void SetCheckIp(bool on) =>
        Save(With(State.Phase, State.Deadline, State.RevealAt, resultsSent: State.ResultsSent, checkIp: on));

    /// <summary>
    /// The deadline and reveal time default to 0, so phases set without them report RemainingMs as
    /// 0.
    /// </summary>
    private BattleState With(string phase, long deadline = 0, long revealAt = 0,
        bool? resultsSent = null, bool? checkIp = null) => new()
    {
        Phase = phase,
        MaxEntries = State.MaxEntries,
        Deadline = deadline,
        RevealAt = revealAt,
        ResultsSent = resultsSent ?? State.ResultsSent,
        CheckIp = checkIp ?? State.CheckIp
    };

    private void Save(BattleState s)
    {
        using (var c = _db.Open())
            c.Execute("""
                UPDATE battle SET phase = @Phase, max_entries = @MaxEntries, deadline = @Deadline, reveal_at = @RevealAt,
                  results_sent = @ResultsSent, check_ip = @CheckIp
                """, s);
        State = s;
        _queue.SetBattle(IsOn);
        Changed?.Invoke();
    }

    public int TakenSeats()
    {
        using var c = _db.Open();
        return c.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM queue WHERE battle = 1 AND status <> 'rejected'");
    }

    /// <summary>
    /// Clamped to 0 in case more entries hold seats than MaxEntries now allows.
    /// </summary>
    public int FreeSeats() => Math.Max(0, State.MaxEntries - TakenSeats());

    public bool HasEntry(string deviceId)
    {
        using var c = _db.Open();
        return c.ExecuteScalar<bool>("SELECT EXISTS(SELECT 1 FROM queue WHERE battle = 1 AND status <> 'rejected' AND device_id = @deviceId)",
            new { deviceId });
    }

    /// <summary>Confirmed participants - entries that went on stage, plus their songs.</summary>
    public List<QueueEntry> Contestants() => _queue.BattleEntries()
        .Where(e => e.Status is "approved" or "playing" or "done")
        .ToList();

    /// <summary>Setting a vote: 1 to 3 stars, 0 = withdraw. Replacing it
    /// means changing a previously given vote. The ballot: one name - PER ONE PERSON.</summary>
    public string? Vote(string deviceId, string ip, string name, long entryId, int stars)
    {
        // Runs of spaces collapse to one, so the stored name matches what NameKey compares and the
        // MaxName check counts the trimmed length.
        name = string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (stars is < 0 or > 3) return "bad_stars";
        if (name.Length is 0 or > MaxName) return "bad_name";
        var key = NameKey(name);
        string? err;
        // Votes are serialized within this process, so two devices cannot both pass the name or IP
        // checks in VoteIn before either inserts.
        lock (_lock)
        using (var c = _db.Open())
        using (var t = c.BeginTransaction())
        {
            err = VoteIn(c, t, deviceId, ip, name, key, entryId, stars);
            if (err is null) t.Commit();
        }
        // Only a refused IP is counted. Changed still fires for it so the showman sees the counter
        // move, even though nothing was written.
        if (err == "ip_used") Interlocked.Increment(ref _ipRefusals);
        if (err is null or "ip_used") Changed?.Invoke();
        return err;
    }

    /// <summary>The body of a vote. On error the caller rolls back the transaction.</summary>
    private string? VoteIn(IDbConnection c, IDbTransaction tx, string deviceId, string ip,
        string name, string key, long entryId, int stars)
    {
        if (!VotingOpen) return "voting_closed";
        var entry = c.QuerySingleOrDefault<QueueEntry>(
            "SELECT id, singer, device_id FROM queue WHERE id = @entryId AND battle = 1 AND status IN ('approved', 'playing', 'done')",
            new { entryId }, tx);
        if (entry is null) return "not_found";
        // A guest cannot vote for their own entry, whether matched by the device or by the
        // normalized singer name.
        if (entry.DeviceId == deviceId || NameKey(entry.Singer) == key) return "own_entry";

        var voter = c.QuerySingleOrDefault<Voter>(
            "SELECT id, device_id, ip, name_key, name FROM battle_voters WHERE device_id = @deviceId",
            new { deviceId }, tx);
        long voterId;
        if (voter is not null)
        {
            // An already known participant - under his one name.
            if (voter.NameKey != key) return "name_locked";
        }
        else
        {
            var named = c.QuerySingleOrDefault<Voter>(
                "SELECT id, device_id, ip, name_key, name FROM battle_voters WHERE name_key = @key",
                new { key }, tx);
            if (named is not null)
            {
                // The name is taken - but a second phone is accepted only when the showman
                // told it by IP, and the IP is that of the one who took the name (the VPN makes
                // IPs unreliable, so there is a switch). Then the device moves to the name.
                if (!State.CheckIp || named.Ip != ip) return "name_taken";
                // The row keeps its id, name and votes. Only the device moves, so the earlier
                // device no longer finds this ballot.
                c.Execute("UPDATE battle_voters SET device_id = @deviceId WHERE id = @id",
                    new { deviceId, id = named.Id }, tx);
                voter = named;
            }
            else if (State.CheckIp)
            {
                if (c.ExecuteScalar<bool>("SELECT EXISTS(SELECT 1 FROM battle_voters WHERE ip = @ip)",
                        new { ip }, tx)) return "ip_used";
            }
        }
        // A new voter row is inserted only when neither the device nor the name was known. With
        // CheckIp on, it is also only reached when the IP is unused.
        voterId = voter?.Id ?? c.ExecuteScalar<long>(
            "INSERT INTO battle_voters(device_id, ip, name_key, name) VALUES (@deviceId, @ip, @key, @name) RETURNING id",
            new { deviceId, ip, key, name }, tx);

        // One person - one singer: old stars off both the other entries and THIS one.
        c.Execute("DELETE FROM battle_votes WHERE voter_id = @voterId AND (stars = @stars OR queue_id = @entryId)",
            new { voterId, stars, entryId }, tx);
        if (stars > 0)
            c.Execute("INSERT INTO battle_votes(voter_id, queue_id, stars) VALUES (@voterId, @entryId, @stars)",
                new { voterId, entryId, stars }, tx);
        return null;
    }

    private sealed class Voter
    {
        public long Id { get; init; }
        public string DeviceId { get; init; } = "";
        public string Ip { get; init; } = "";
        public string NameKey { get; init; } = "";
        public string Name { get; init; } = "";
    }

    /// <summary>An already known participant's name and stars.</summary>
    public (string? Name, Dictionary<long, int> Stars) Ballot(string deviceId)
    {
        using var c = _db.Open();
        var name = c.ExecuteScalar<string?>("SELECT name FROM battle_voters WHERE device_id = @deviceId",
            new { deviceId });
        // SQLite returns integers as 64-bit values, so the stars are read as long and narrowed
        // afterwards.
        var stars = c.Query<(long, long)>(
                "SELECT v.queue_id, v.stars FROM battle_votes v JOIN battle_voters p ON p.id = v.voter_id WHERE p.device_id = @deviceId",
                new { deviceId })
            .ToDictionary(v => v.Item1, v => (int)v.Item2);
        return (name, stars);
    }

    public int Voters()
    {
        using var c = _db.Open();
        // Counts only voters who still hold at least one star. A guest who withdrew every vote
        // drops out, though the battle_voters row remains.
        return c.ExecuteScalar<int>("SELECT COUNT(DISTINCT voter_id) FROM battle_votes");
    }

    public List<BattleRank> Ranking()
    {
        List<(long EntryId, int Stars)> votes;
        using (var c = _db.Open())
            votes = c.Query<(long, long)>("SELECT queue_id, stars FROM battle_votes")
                .Select(v => (v.Item1, (int)v.Item2)).AsList();
        return BattleRanking.Rank(Contestants(), votes);
    }

    /// <summary>Normalizing a name - so that 'Vasya' and 'vasya' are 'NOT free': without case,
    /// without extra spaces, without accents.</summary>
    public static string NameKey(string name)
    {
        var sb = new StringBuilder();
        // FormD splits accented letters into a base letter plus a mark, and the marks are then
        // dropped. For example, "Élan" and "elan" give the same key.
        foreach (var ch in name.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        // Lowercasing and collapsing spaces here make "Vasya  Pupkin" and "vasya pupkin" one key.
        return string.Join(' ', sb.ToString().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
