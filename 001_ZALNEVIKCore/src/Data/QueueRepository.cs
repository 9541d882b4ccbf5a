using System.Collections.Concurrent;
using Dapper;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Midi;
using Microsoft.Data.Sqlite;

namespace ZALNEVIK.Core.Data;

/// <summary>
/// Keeps one queue table for both the evening queue and battles, split by the battle flag; every
/// read and reorder filters on the current InBattle value, so switching modes changes which rows
/// all queries see.
/// </summary>
public sealed class QueueRepository(Database db) : IPitchRows
{
    /// <summary>Sorgente: «remote», «manager».</summary>
    public const string SourceRemote = "remote";
    public const string SourceManager = "manager";

    /// <summary>
    /// Break and start state share this lock because both advance ResumedAt; call state has its own
    /// lock so the two never wait on each other.
    /// </summary>
    readonly System.Threading.Lock _breakLock = new();
    readonly System.Threading.Lock _callLock = new();

    /// <summary>Quanto resta in video la chiamata.</summary>
    public static readonly TimeSpan CallShown = TimeSpan.FromSeconds(15);

    public event Action? Changed;
    public event Action<long, int>? PitchChanged;

    /// <summary>Una rotazione è finita (cantata, o chiusa da chi è salito dopo).</summary>
    public event Action<QueueEntry>? Sung;

    /// <summary>La pausa del locale.</summary>
    public bool OnBreak { get; private set; }

    /// <summary>Quando il protagonista è tornato (o si è accomodato) — ms Unix, o 0.</summary>
    public long ResumedAt { get; private set; }

    /// <summary>
    /// Returns false when the state is unchanged, so listeners are only notified on a real
    /// transition.
    /// </summary>
    public bool SetBreak(bool on)
    {
        lock (_breakLock)
        {
            if (OnBreak == on) return false;
            OnBreak = on;
            // tornando dalla pausa si conta da qui.
            if (!on) ResumedAt = Math.Max(Database.Now(), ResumedAt + 1);
        }
        // Raised outside the lock so handlers that read state back cannot deadlock.
        Changed?.Invoke();
        return true;
    }

    /// <summary>La serata è avviata.</summary>
    public bool Started { get; private set; }

    /// <summary>
    /// Starting the evening also advances ResumedAt: each start or return from break gets a
    /// strictly larger timestamp, e.g. two calls within the same millisecond 1000 give 1000 then
    /// 1001.
    /// </summary>
    public bool SetStarted(bool on)
    {
        lock (_breakLock)
        {
            if (Started == on) return false;
            Started = on;
            if (on) ResumedAt = Math.Max(Database.Now(), ResumedAt + 1);
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Id di chi è in chiamata (in video).</summary>
    public long? CalledId { get; private set; }

    /// <summary>Quando è partita la chiamata corrente (ms Unix, altrimenti 0).</summary>
    public long CalledAt { get; private set; }

    /// <summary>È partita una chiamata.</summary>
    public event Action<long>? Called;

    /// <summary>La chiamata è caduta.</summary>
    public event Action? CallCleared;

    /// <summary>La chiamata canta in video: vale solo per la formazione pronta in testa.</summary>
    public bool IsCallShown(long id) { lock (_callLock) if (CalledId != id) return false; return FirstApproved() == id; }

    /// <summary>Chiamare ha senso solo a serata avviata e con la formazione pronta in testa.</summary>
    public bool CanCall(long id) => Started && FirstApproved() == id;

    /// <summary>Mette in video la prossima formazione pronta; false se non era lei.</summary>
    public bool Call(long id)
    {
        // A repeat Call for an id already on screen returns false instead of restarting the timer.
        if (!CanCall(id) || IsCallShown(id)) return false;
        // The check above runs outside the lock, so two concurrent calls can both pass it; the
        // last one to take the lock wins.
        lock (_callLock)
        {
            CalledId = id;
            // 1 ms in più a chiamata (analogo a ResumedAt): chiamate rapide restano distinte.
            CalledAt = Math.Max(Database.Now(), CalledAt + 1);
        }
        // Changed fires before Called, so listeners see the new CalledId when Called arrives.
        Changed?.Invoke();
        Called?.Invoke(id);
        return true;
    }

    /// <summary>Da quando quell'id è in chiamata; null se non lo è.</summary>
    public long? CalledAtOf(long id) { lock (_callLock) return CalledId == id ? CalledAt : null; }

    /// <summary>Toglie la chiamata. false se non era in corso.</summary>
    public bool Uncall(long id)
    {
        lock (_callLock)
        {
            if (CalledId != id) return false;
            CalledId = null;
        }
        Changed?.Invoke();
        CallCleared?.Invoke();
        return true;
    }

    /// <summary>
    /// Returns true when the call ends up shown: after a successful Uncall it gives false, after a
    /// successful Call true.
    /// </summary>
    public bool ToggleCall(long id) => IsCallShown(id) ? !Uncall(id) : Call(id);

    public bool InBattle { get; private set; }

    /// <summary>Le battaglie hanno la loro coda.</summary>
    public void SetBattle(bool on)
    {
        // Only flips the flag; rows keep their battle value, so switching back reveals the
        // previous queue untouched.
        if (InBattle == on) return;
        InBattle = on;
        Changed?.Invoke();
    }

    /// <summary>
    /// The file checks on s.path may yield null when the song row is missing, so COALESCE turns
    /// them into 0 for the flags.
    /// </summary>
    static readonly string Select = $"""
        SELECT q.id, q.singer, q.song_id, q.status, q.position, q.source, q.device_id, q.note, q.reject_reason, q.reject_text, q.requested_at, q.pitch, q.record, q.battle,
               s.artist, s.title, COALESCE({MidiFile.SqlCondition("s.path")}, 0) AS is_midi,
               COALESCE({VideoFile.SqlCondition("s.path")}, 0) AS is_video
        FROM queue q LEFT JOIN songs s ON s.id = q.song_id
        """;

    /// <summary>
    /// The playing entry sorts first because false sorts before true, then the rest by position,
    /// with id breaking ties.
    /// </summary>
    public List<QueueEntry> Active()
    {
        using var c = db.Open();
        return [.. c.Query<QueueEntry>(
            Select + " WHERE q.status IN ('pending', 'approved', 'playing') AND q.battle = @battle\r\n" +
            " ORDER BY q.status <> 'playing', q.position, q.id", new { battle = InBattle })];
    }

    /// <summary>Tutte le voci di battaglia, non solo quelle della battaglia aperta.</summary>
    public List<QueueEntry> BattleEntries()
    {
        using var c = db.Open();
        return [.. c.Query<QueueEntry>(
            Select + " WHERE q.battle = 1 ORDER BY q.position, q.id")];
    }

    public QueueEntry? Get(long id)
    {
        using var c = db.Open();
        return c.QuerySingleOrDefault<QueueEntry>(
            Select + " WHERE q.id = @id", new { id });
    }

    /// <summary>Accoda in fondo; dallo schermo del personale entra già approvata, prima dei «pending».</summary>
    public long Add(string singer, long songId, string source, string? deviceId = null,
                    string? note = null, int? pitch = null, bool record = false)
    {
        long id;
        using (var c = db.Open())
        using (var tx = c.BeginTransaction())
        {
            // Position is one past the highest across the whole table, battles included, so a new
            // row always lands at the end; -1 + 1 gives 0 on an empty table. A null pitch falls
            // back to the song's saved pitch, or 0.
            id = c.ExecuteScalar<long>(
                $"""
                INSERT INTO queue(singer, song_id, status, position, source, device_id, note, requested_at, pitch, record, battle)
                VALUES (@singer, @songId, @status, (SELECT COALESCE(MAX(position), -1) + 1 FROM queue), @source, @deviceId, @note, @now,
                        COALESCE(@pitch, {SongMetaRepository.PitchOfSong("@songId")}), @record, @battle)
                RETURNING id
                """, new
                {
                    singer = singer.Trim(),
                    songId,
                    status = source == SourceManager ? "approved" : "pending",
                    source,
                    deviceId,
                    note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
                    now = Database.Now(),
                    pitch,
                    record,
                    battle = InBattle,
                }, transaction: tx);
            // lo stesso telefono tiene un solo nome per le sue richieste in attesa
            if (deviceId is not null)
                c.Execute("UPDATE queue SET singer = @singer WHERE device_id = @deviceId AND status = 'pending'",
                          new { singer = singer.Trim(), deviceId }, transaction: tx);
            // dallo schermo del personale: prima dei «pending»
            if (source == SourceManager) MoveBeforePending(c, tx, id);
            // The rename across the device's pending rows and the reordering commit together with
            // the insert.
            tx.Commit();
        }
        Changed?.Invoke();
        return id;
    }

    /// <param name="reason">Solo con «rejected»: il motivo del rifiuto («other» se manca).</param>
    /// <param name="text">Testo libero del rifiuto, solo con «rejected».</param>
    public void SetStatus(long id, string status, string? reason = null, string? text = null)
    {
        // chi stava suonando e viene chiuso: avvisato fuori dal commit
        var closing = new List<QueueEntry>();
        // Going to playing first marks every other playing row done, so at most one row is
        // playing.
        var playing = status == "playing";
        using (var c = db.Open())
        using (var tx = c.BeginTransaction())
        {
            // With playing set, every playing row is collected; otherwise only this id if it was
            // playing, so the Sung events can be raised after commit.
            closing = [.. c.Query<QueueEntry>(
                Select + " WHERE q.status = 'playing' AND (@closeOthers OR q.id = @id)",
                new { id, closeOthers = playing }, transaction: tx)];
            // uno alla volta: chi suonava è finito
            if (playing) c.Execute("UPDATE queue SET status = 'done' WHERE status = 'playing'", null, tx);
            // approvata dal «pending»: passa davanti agli altri in attesa
            if (status == "approved" && c.ExecuteScalar<string>("SELECT status FROM queue WHERE id = @id", new { id }, tx) == "pending")
                MoveBeforePending(c, tx, id);
            // The reason and text are cleared for any status other than rejected, so a row taken
            // back out of rejected loses them.
            var rejected = status == "rejected";
            c.Execute("UPDATE queue SET status = @status, reject_reason = @reason, reject_text = @text WHERE id = @id",
                      new { id, status,
                            reason = rejected ? reason ?? "other" : null,
                            text = rejected && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null }, tx);
            // Events below fire only after commit, so handlers read the committed state.
            tx.Commit();
        }
        Changed?.Invoke();
        // finita, o chiusa da un'altra salita in palco
        foreach (var e in closing) if (status == "done" || e.Id != id) Sung?.Invoke(e);
    }

    /// <summary>Approva una richiesta in attesa, davanti agli altri «pending».</summary>
    /// <remarks>false se non era in attesa.</remarks>
    public bool Approve(long id)
    {
        using (var c = db.Open())
        using (var tx = c.BeginTransaction())
        {
            // Returning inside the using blocks disposes the transaction without commit, rolling
            // it back.
            if (c.ExecuteScalar<string>("SELECT status FROM queue WHERE id = @id", new { id }, tx) != "pending") return false;
            MoveBeforePending(c, tx, id);
            c.Execute("UPDATE queue SET status = 'approved' WHERE id = @id", new { id }, tx);
            tx.Commit();
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Closes any playing row without starting another; nothing is raised when none was playing.
    /// </summary>
    public void FinishPlaying()
    {
        List<QueueEntry> ended;
        using (var c = db.Open())
        using (var tx = c.BeginTransaction())
        {
            ended = [.. c.Query<QueueEntry>(Select + " WHERE q.status = 'playing'", null, tx)];
            c.Execute("UPDATE queue SET status = 'done' WHERE status = 'playing'", null, tx);
            tx.Commit();
        }
        // Nothing is raised when no row was playing.
        if (ended.Count == 0) return;
        Changed?.Invoke();
        foreach (var e in ended) Sung?.Invoke(e);
    }

    public int? GetPitch(long id)
    {
        using var c = db.Open();
        return c.ExecuteScalar<int?>("SELECT pitch FROM queue WHERE id = @id", new { id });
    }

    public void SetPitch(long id, int pitch)
    {
        int n;
        // Only notifies when a row actually changed, so an unknown id stays silent.
        using (var c = db.Open()) n = c.Execute("UPDATE queue SET pitch = @pitch WHERE id = @id", new { id, pitch });
        if (n > 0) PitchChanged?.Invoke(id, pitch);
    }

    public void SetRecord(long id, bool record)
    {
        using var c = db.Open();
        if (c.Execute("UPDATE queue SET record = @record WHERE id = @id", new { id, record }) > 0) Changed?.Invoke();
    }

    /// <summary>Sposta di delta fra le voci in attesa o approvate.</summary>
    public void Move(long id, int delta)
    {
        using (var c = db.Open())
        using (var tx = c.BeginTransaction())
        {
            var ids = Waiting(c, tx);
            var index = ids.IndexOf(id);
            var other = index + delta;
            // Out-of-range moves, including an id not waiting, are ignored and the transaction
            // rolls back.
            if (index < 0 || other < 0 || other >= ids.Count) return;
            (ids[index], ids[other]) = (ids[other], ids[index]);
            Renumber(c, tx, ids);
            tx.Commit();
        }
        Reordered();
    }

    /// <summary>Solo gli approvati cambiano ordine fra loro: i «pending» restano al loro posto.</summary>
    public bool MoveApproved(long id, int index)
    {
        using (var c = db.Open())
        using (var tx = c.BeginTransaction())
        {
            // Pending slots keep their indexes; only the approved ids are rewritten into the
            // approved slots in their new order. An index past the end is clamped to the last
            // place.
            var all = Waiting(c, tx);
            var approved = c.Query<long>("SELECT id FROM queue WHERE status = 'approved' AND battle = @battle ORDER BY position, id",
                                         new { battle = InBattle }, tx).AsList();
            // Returns false if the id is not approved in the current queue.
            if (!approved.Remove(id)) return false;
            approved.Insert(Math.Clamp(index, 0, approved.Count), id);
            var k = 0;
            for (var i = 0; i < all.Count; i++) if (approved.Contains(all[i])) all[i] = approved[k++];
            Renumber(c, tx, all);
            tx.Commit();
        }
        Reordered();
        return true;
    }

    /// <summary>
    /// If the reorder moved the called entry away from the head, the call is dropped so the screen
    /// never shows someone who is no longer next.
    /// </summary>
    void Reordered()
    {
        var first = FirstApproved();
        bool cleared;
        lock (_callLock)
        {
            cleared = CalledId is { } called && called != first;
            if (cleared) CalledId = null;
        }
        Changed?.Invoke();
        if (cleared) CallCleared?.Invoke();
    }

    public long? FirstApproved()
    {
        using var c = db.Open();
        return c.ExecuteScalar<long?>(
            "SELECT id FROM queue WHERE status = 'approved' AND battle = @battle ORDER BY position, id LIMIT 1",
            new { battle = InBattle });
    }

    List<long> Waiting(SqliteConnection c, SqliteTransaction tx) =>
        [.. c.Query<long>("SELECT id FROM queue WHERE status IN ('pending', 'approved') AND battle = @battle ORDER BY position, id",
                          new { battle = InBattle }, tx)];

    /// <summary>
    /// Renumbers densely from 0 but only the given ids; rows outside the list keep their old
    /// positions, so values may collide with them.
    /// </summary>
    static void Renumber(SqliteConnection c, SqliteTransaction tx, List<long> ids)
    {
        for (var i = 0; i < ids.Count; i++)
            c.Execute("UPDATE queue SET position = @i WHERE id = @id", new { i, id = ids[i] }, tx);
    }

    /// <summary>
    /// Moves the id just ahead of the first other pending entry; nothing moves if there is no other
    /// pending or the id is already ahead of it.
    /// </summary>
    void MoveBeforePending(SqliteConnection c, SqliteTransaction tx, long id)
    {
        var ids = Waiting(c, tx);
        var first = c.ExecuteScalar<long?>("SELECT id FROM queue WHERE status = 'pending' AND id <> @id AND battle = @battle ORDER BY position, id LIMIT 1",
                                           new { id, battle = InBattle }, tx);
        var index = ids.IndexOf(id);
        var at = first is { } f ? ids.IndexOf(f) : -1;
        if (index < 0 || at < 0 || at > index) return;
        ids.RemoveAt(index);
        ids.Insert(at, id);
        Renumber(c, tx, ids);
    }

    /// <summary>
    /// Guests can remove only their own requests, and only before they are playing or done.
    /// </summary>
    public bool DeleteOwn(long id, string deviceId)
    {
        int n;
        using (var c = db.Open())
            n = c.Execute("DELETE FROM queue WHERE id = @id AND device_id = @deviceId AND status IN ('pending', 'approved')", new { id, deviceId });
        if (n > 0) Changed?.Invoke();
        return n > 0;
    }

    public List<QueueEntry> OfDevice(string deviceId, int limit = 20)
    {
        using var c = db.Open();
        return [.. c.Query<QueueEntry>(
            Select + " WHERE q.device_id = @deviceId ORDER BY q.id DESC LIMIT @limit", new { deviceId, limit })];
    }

    /// <summary>Un cantante = un telefono per tutta la serata — e bloccato una volta che una sua canzone non è più «pending». null = passa. «singer_taken», «singer_locked»</summary>
    public string? SingerRefused(string singer, string deviceId)
    {
        // Names are compared through NameKey, so spellings it treats as equal count as the same
        // singer.
        var key = BattleRepository.NameKey(singer);
        foreach (var e in EveningRequests())
        {
            var sameName = BattleRepository.NameKey(e.Singer) == key;
            if (sameName && e.DeviceId != deviceId) return "singer_taken";
            // A phone may rename freely while all its requests are pending; once one has moved on,
            // it is tied to that name.
            if (!sameName && e.DeviceId == deviceId && !e.IsPending) return "singer_locked";
        }
        return null;
    }

    /// <summary>Il nome a cui il telefono è legato stasera.</summary>
    public string? LockedSinger(string deviceId) =>
        EveningRequests().FirstOrDefault(e => e.DeviceId == deviceId && !e.IsPending)?.Singer;

    List<QueueEntry> EveningRequests()
    {
        // The evening starts at 06:00 local time on its day, so at 02:00 the window reaches back
        // to 06:00 the previous day.
        var since = SingersPlaylist.EveningOf(DateTime.Now).ToDateTime(new TimeOnly(SingersPlaylist.EveningEndsAtHour, 0));
        using var c = db.Open();
        return [.. c.Query<QueueEntry>(
            """
            SELECT id, singer, status, device_id FROM queue
            WHERE device_id IS NOT NULL AND status <> 'rejected' AND requested_at >= @since ORDER BY id
            """, new { since = new DateTimeOffset(since).ToUnixTimeMilliseconds() })];
    }

    /// <summary>Svuota la coda corrente.</summary>
    public void Clear()
    {
        // Only the current queue, battle or evening, is emptied.
        using (var c = db.Open()) c.Execute("DELETE FROM queue WHERE battle = @battle", new { battle = InBattle });
        // fuori dalle battaglie la serata si ferma
        if (!InBattle) SetStarted(false);
        Changed?.Invoke();
    }
}
