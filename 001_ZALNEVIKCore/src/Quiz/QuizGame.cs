/*
 * Runs one live quiz session as a phase machine: registration, a start countdown, timed questions
 * scored by speed, an answer reveal, a ranking, an optional head-to-head challenge between the top
 * two players on per-player clocks, and a podium. Every field is guarded by _lock, and each public
 * mutator raises Changed only after leaving it. A host must call Tick periodically to fire timed
 * transitions, while Next lets a presenter move forward by hand. All timing reads Now(), so
 * pausing freezes every timer. Export and Import round-trip the whole state as JSON and shift
 * stored timestamps by the time spent offline.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZALNEVIK.Core.Data;

namespace ZALNEVIK.Core.Quiz;

public sealed partial class QuizGame
{
    /// <summary>
    /// Answer points run from MaxPoints for an instant reply down to MinPoints at the full question
    /// time, and MaxName caps the name length after spaces are collapsed.
    /// </summary>
    public const int MaxName = 40, MaxPoints = 1000, MinPoints = 500;
    /// <summary>
    /// GraceMs serves both as the seconds-to-milliseconds factor and as the extra window after
    /// question time; with 20 question seconds, QuestionMs is 20000 and replies are accepted until
    /// 21000 ms have elapsed.
    /// </summary>
    public const long GraceMs = 1000, MaxLatencyMs = 1500;
    public const int RankingSeconds = 10, PodiumSeconds = 5;
    public const long RevealMs = 2000;
    public const int CountdownSeconds = 3;

    /// <summary>
    /// Injectable millisecond time source, so tests can drive the clock; all timers read it through
    /// Now().
    /// </summary>
    readonly Func<long> _now;
    readonly Lock _lock = new();
    readonly List<Player> _players = [];
    /// <summary>
    /// Devices removed by the host; WasRemoved reports them, and Join clears a device's mark.
    /// </summary>
    readonly HashSet<string> _removed = [];
    /// <summary>
    /// Increments on each join; Id is the last ranking tie-break and re-links finalists on Import.
    /// </summary>
    int _nextId;
    public string Name { get; private set; } = "";
    IReadOnlyList<QuizQuestion> _questions = [];
    /// <summary>
    /// Placeholder rules, replaced by Open or Import.
    /// </summary>
    QuizRules _rules = new(QuizMode.Points, 3, 20, 3, 10, 5, 30, 3);
    bool _auto = true;
    QuizPhase _phase = QuizPhase.Off;
    /// <summary>
    /// A _deadline of 0 means no timer is armed and the phase waits for Next; a nonzero _pausedAt
    /// means the game is paused.
    /// </summary>
    long _phaseStart, _deadline, _pausedAt;
    /// <summary>
    /// Stays -1 until the first question starts.
    /// </summary>
    int _index = -1;

    /// <summary>
    /// Challenge state: _clock holds each finalist's remaining ms, _passed holds each finalist's
    /// skipped song indexes, and _off holds the options already struck on the current song.
    /// </summary>
    IReadOnlyList<QuizQuestion> _challenge = [];
    Player[] _finalists = [];
    readonly long[] _clock = new long[2];
    readonly Queue<int>[] _passed = [new(), new()];
    readonly List<int> _off = [];
    /// <summary>
    /// _turn indexes _finalists (0 is the leader), _step counts songs shown so stale submissions
    /// can be refused, _nextSong is the next unplayed song, and _song is the current one.
    /// </summary>
    int _turn, _step, _nextSong, _song;
    long _since;
    /// <summary>
    /// _since marks when the running clock was last charged; _right means a correct answer is being
    /// revealed; _waiting means a song is loaded but its countdown has not started.
    /// </summary>
    bool _right, _waiting;
    int? _winner;

    public QuizGame(Func<long>? now = null) => _now = now ?? Database.Now;

    /// <summary>
    /// Raised outside the lock after each state change, including after failed challenge
    /// submissions.
    /// </summary>
    public event Action? Changed;
    public QuizPhase Phase => _phase;
    public bool IsOn => _phase != QuizPhase.Off;
    public bool Auto => _auto;
    /// <summary>True while the game is frozen — nothing else matters until it is released.</summary>
    public bool IsPaused => _pausedAt > 0;
    long QuestionMs => _rules.QuestionSeconds * GraceMs;
    /// <summary>Every timer reads this instead of the clock, so pausing really stops time.</summary>
    long Now() => _pausedAt > 0 ? _pausedAt : _now();

    // Partita -----------------------------------------------------------------

    public void Open(IReadOnlyList<QuizQuestion> questions, QuizRules rules, IReadOnlyList<QuizQuestion>? challenge = null, string name = "")
    {
        // Validated before taking the lock, so a bad call changes nothing.
        if (questions.Count == 0) throw new ArgumentException("Nessuna domanda.", nameof(questions));

        lock (_lock)
        {
            Name = name;
            _players.Clear(); _removed.Clear();
            _questions = questions;
            _challenge = challenge ?? [];
            _finalists = [];
            _winner = null;
            _rules = rules;
            _index = -1;
            _pausedAt = 0;
            // For example, JoinMinutes 3 arms a 180000 ms registration deadline; Tick only acts on
            // it in auto mode and when at least one player has joined.
            Set(QuizPhase.Registration, rules.JoinMinutes * 60_000L);
        }
        Changed?.Invoke();
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Stopping keeps the questions and rules; only players, the index and the pause are
            // reset.
            if (_phase == QuizPhase.Off) return;
            _players.Clear(); _removed.Clear();
            _index = -1;
            _pausedAt = 0;
            Set(QuizPhase.Off, 0);
        }
        Changed?.Invoke();
    }

    /// <summary>Premi "Successivo": chiude la registrazione, apre, chiude, mostra il podio.</summary>
    public bool Next()
    {
        using (_lock.EnterScope())
        {
            // While paused, Next refuses without raising Changed.
            if (_pausedAt > 0) return false;
            switch (_phase)
            {
                // Each when-guard that fails falls through to default, so Next returns false, for
                // example in Registration with nobody joined.
                case QuizPhase.Registration when _players.Count > 0:
                    Set(QuizPhase.Starting, _rules.StartSeconds * GraceMs);
                    break;
                // In manual mode the Answer phase has no deadline, so the first Next arms a
                // WheelSeconds timer, and a second Next or that timer then advances.
                case QuizPhase.Answer when _deadline == 0:
                    _deadline = Now() + _rules.WheelSeconds * GraceMs;
                    break;
                case QuizPhase.Answer:
                    Advance();
                    break;
                case QuizPhase.Ranking:
                    EndRanking();
                    break;
                case QuizPhase.ChallengeStart:
                    StartChallenge();
                    break;
                // A loaded song waits here until Next starts its countdown.
                case QuizPhase.Challenge when _waiting:
                    Countdown();
                    break;
                case QuizPhase.ChallengeOver:
                    Set(QuizPhase.Podium, PodiumSeconds * GraceMs);
                    break;
                default:
                    return false;
            }
        }
        Changed?.Invoke();
        return true;
    }

    public void SetAuto(bool on)
    {
        using (_lock.EnterScope())
        {
            // Only Answer, Ranking and ChallengeOver timers are re-armed from now or cleared; the
            // registration deadline is kept, since Tick also checks _auto.
            if (_auto == on) return;
            _auto = on;
            var now = Now();
            if (_phase == QuizPhase.Answer)
                _deadline = on ? now + _rules.WheelSeconds * GraceMs : 0;
            else if (_phase is QuizPhase.Ranking or QuizPhase.ChallengeOver)
                _deadline = on ? now + RankingSeconds * GraceMs : 0;
        }
        Changed?.Invoke();
    }

    /// <summary>Freezes the game on the current screen; releasing it gives back what was missing.</summary>
    public void SetPaused(bool on)
    {
        using (_lock.EnterScope())
        {
            // == binds looser than >, so this returns when the requested state equals the current
            // one.
            if (_phase == QuizPhase.Off || on == _pausedAt > 0) return;
            // Reads the raw clock, because Now() would return the frozen pause time.
            var now = _now();
            if (on)
            {
                _pausedAt = now;
            }
            else
            {
                // Everything that was running resumes with the time it had left.
                var lost = now - _pausedAt;
                _pausedAt = 0;
                // For example, paused at 10000 and resumed at 14000: a deadline of 12000 moves to
                // 16000, keeping its 2000 ms.
                _phaseStart += lost;
                if (_deadline > 0) _deadline += lost;
                _since += lost;
            }
        }
        Changed?.Invoke();
    }

    // Tempo -------------------------------------------------------------------

    public void Tick()
    {
        using (_lock.EnterScope())
        {
            // Each call performs at most one transition and raises Changed only when one fires.
            if (_pausedAt > 0) return;
            var now = _now();
            switch (_phase)
            {
                case QuizPhase.Registration when _auto && _players.Count > 0 && now >= _deadline:
                    Set(QuizPhase.Starting, _rules.StartSeconds * GraceMs);
                    break;
                case QuizPhase.Starting when now >= _deadline:
                    StartQuestion(0);
                    break;
                // Closing waits for the grace window too; with phaseStart 0 and QuestionMs 20000,
                // the question closes on the first Tick at or after 21000.
                case QuizPhase.Question when now >= _phaseStart + QuestionMs + GraceMs:
                    CloseQuestion();
                    break;
                case QuizPhase.Answer or QuizPhase.Ranking or QuizPhase.ChallengeOver
                    when _deadline > 0 && now >= _deadline:
                    if (_phase == QuizPhase.Answer) Advance();
                    else if (_phase == QuizPhase.Ranking) EndRanking();
                    else Set(QuizPhase.Podium, PodiumSeconds * GraceMs);
                    break;
                // With a deadline (countdown or reveal) it waits for that deadline; otherwise it
                // checks whether the running clock, minus time since _since, has run out.
                case QuizPhase.Challenge when !_waiting
                    && (_deadline > 0 ? now >= _deadline : _clock[_turn] - (now - _since) <= 0):
                    if (_deadline == 0) Settle();
                    else if (_right) { _turn = 1 - _turn; NextSong(); }
                    // The countdown is over: the clock of the one in turn starts running.
                    else { _deadline = 0; _since = now; }
                    break;
                default:
                    return;
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Uses Now(), so a phase set while paused starts at the frozen time; a duration of 0 leaves
    /// the phase waiting for Next.
    /// </summary>
    void Set(QuizPhase phase, long durationMs)
    {
        _phase = phase;
        _phaseStart = Now();
        _deadline = durationMs > 0 ? _phaseStart + durationMs : 0;
    }

    void StartQuestion(int index)
    {
        _index = index;
        Set(QuizPhase.Question, QuestionMs);
    }

    /// <summary>The question time is over: whoever did not reply is charged the full time, then the options show.</summary>
    void CloseQuestion()
    {
        // Eliminated players are skipped.
        foreach (var p in _players.Where(p => p.OutAt is null))
        {
            // A choice sent but never locked still counts.
            var answer = p.Answers.GetValueOrDefault(_index);
            // An unlocked choice is promoted: if option 2 was picked but never locked, it is
            // scored as though locked.
            if (answer is null && p.Pending.TryGetValue(_index, out var late)) p.Answers[_index] = answer = late;
            // All pending entries go, so none can leak into a later question.
            p.Pending.Clear();
            p.Points += answer?.Points ?? 0;
            // No reply costs the full QuestionMs in TotalMs, which breaks ties on points.
            p.TotalMs += answer?.Ms ?? QuestionMs;

            // In elimination a wrong or missing reply costs a life; on reaching 0, OutAt records
            // the index of this question.
            if (_rules.Mode == QuizMode.Elimination && answer?.Right != true)
            {
                p.Lives--;
                if (p.Lives == 0) p.OutAt = _index;
            }
        }
        // In manual mode the reveal stays until Next.
        Set(QuizPhase.Answer, _auto ? _rules.WheelSeconds * GraceMs : 0);
    }

    void EndRanking()
    {
        // The challenge needs at least two songs and two players; otherwise the game goes straight
        // to the podium.
        if (_challenge.Count < 2 || _players.Count < 2)
            Set(QuizPhase.Podium, PodiumSeconds * GraceMs);
        else
        {
            // Finalists are the top two of the ranking with no winner yet.
            _finalists = [.. Ordered(_players, _rules.Mode, null).Take(2)];
            Set(QuizPhase.ChallengeStart, 0);
        }
    }

    void StartChallenge()
    {
        // Both finalists start with ChallengeSeconds * 1000 ms.
        Array.Fill(_clock, _rules.ChallengeSeconds * GraceMs);
        foreach (var q in _passed) q.Clear();
        _nextSong = 0; _step = 0;
        _turn = 1;        // the runner-up plays first
        Set(QuizPhase.Challenge, 0);
        NextSong();
        // NextSong leaves the first song waiting, and this starts its countdown at once, so only
        // later songs need Next; the guard covers NextSong having ended the challenge.
        if (_phase == QuizPhase.Challenge) Countdown();
    }

    void Countdown()
    {
        _waiting = false;
        _deadline = Now() + CountdownSeconds * GraceMs;
    }

    /// <summary>
    /// The clock of the player in turn runs only in this state: no countdown, no reveal and no
    /// waiting song.
    /// </summary>
    bool Playing => _phase == QuizPhase.Challenge && !_waiting && !_right && _deadline == 0;

    /// <summary>The next new song; once they run out, the songs the player in turn passed on come back.</summary>
    void NextSong()
    {
        // Unplayed songs go first, in order; after that, the player in turn gets back the songs
        // they passed, first in, first out.
        if (_nextSong < _challenge.Count) _song = _nextSong++;
        else if (!_passed[_turn].TryDequeue(out _song))
        {
            // On a tie the leader wins: with both clocks at 12000, 1 > 0 is false, so the winner
            // is 0.
            EndChallenge(_clock[1] > _clock[0] ? 1 : 0); // nowhere left to go: whoever has more left gets it
            return;
        }
        // Bumping _step makes submissions for the previous song fail with "closed".
        _step++;
        _off.Clear();
        // The song waits for Next (Countdown) before any clock runs.
        _right = false; _waiting = true; _deadline = 0;
    }

    void Settle()
    {
        // Charges the time since _since to the player in turn; clock 30000, _since 5000 and now
        // 12000 leave 23000.
        if (!Playing) return;
        var now = Now();
        _clock[_turn] -= now - _since;
        _since = now;
        if (_clock[_turn] <= 0) EndChallenge(1 - _turn);
    }

    void EndChallenge(int winner)
    {
        // The loser's clock is floored at 0 for display.
        _clock[1 - winner] = Math.Max(0, _clock[1 - winner]);
        _winner = winner;
        _right = false; _waiting = false;
        Set(QuizPhase.ChallengeOver, _auto ? RankingSeconds * GraceMs : 0);
    }

    void Advance()
    {
        // Counts players who are not yet eliminated.
        var alive = _players.Count(p => p.OutAt is null);
        // Over when the questions run out or, by elimination, when at most one is left standing.
        if (_index + 1 >= _questions.Count || (_rules.Mode == QuizMode.Elimination && (alive == 0 || (alive == 1 && _players.Count > 1))))
            Set(QuizPhase.Ranking, _auto ? RankingSeconds * GraceMs : 0);
        else StartQuestion(_index + 1);
    }

    // Giocatori ---------------------------------------------------------------

    public string? Join(string device, string name)
    {
        // Runs of spaces are collapsed and the ends trimmed, so "  Ada   Bee " becomes "Ada Bee";
        // only the space character is split on.
        name = string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (name.Length is 0 or > MaxName) return "bad_name";
        var key = BattleRepository.NameKey(name);

        using (_lock.EnterScope())
        {
            // A device that returns keeps its name even if the client's memory was lost.
            var known = _players.Find(p => p.Device == device);
            // A known device succeeds, even after registration has closed, only with the same name
            // key; a null return means success throughout.
            if (known is not null) return known.Key == key ? null : "name_locked";
            if (_phase != QuizPhase.Registration) return "closed";
            // Uniqueness is checked on the key, not the raw name.
            if (_players.Any(p => p.Key == key)) return "name_taken";

            _removed.Remove(device);
            // Lives come from the current rules.
            _players.Add(new(++_nextId, device, name, _rules.Lives));
        }
        Changed?.Invoke();
        return null;
    }

    /// <param name="locked">
    /// The live poll sends the choice before locking: it is recorded but does not close the question,
    /// so changing one's mind is still allowed until the lock arrives (or the time is up).
    /// </param>
    public string? Answer(string device, int question, int option, long clientMs, bool locked = true)
    {
        using (_lock.EnterScope())
        {
            // The question number must match the current one, so replies to earlier questions are
            // refused.
            if (_phase != QuizPhase.Question || question != _index) return "closed";
            var elapsed = Now() - _phaseStart;
            if (elapsed > QuestionMs + GraceMs) return "closed";

            var player = _players.Find(p => p.Device == device);
            if (player is null) return "not_joined";
            if (player.OutAt is not null) return "out";
            if (player.Answers.ContainsKey(_index)) return "already_answered";

            var asked = _questions[_index];
            if (option < 0 || option >= asked.Options.Count) return "bad_option";

            // What the client reports — or, out of tolerance, what the server saw with network margin.
            var ms = Math.Clamp(Math.Clamp(clientMs, elapsed - MaxLatencyMs, elapsed), 0, QuestionMs);
            var right = option == asked.Correct;
            var reply = new Reply(option, ms, right ? Points(ms, QuestionMs) : 0, right);

            // Overwrites any earlier pending choice and returns before CloseIfAllAnswered, so the
            // question stays open.
            if (!locked)
            {
                // Stored apart: it counts only when the question closes with this option still there.
                player.Pending[_index] = reply;
                return null;
            }

            // "Locked" confirms: it counts the previous choice, unless one has changed it.
            if (player.Pending.Remove(_index, out var pending) && pending.Option == option) reply = pending;
            player.Answers[_index] = reply;
            CloseIfAllAnswered();
        }
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Looks up the player by name key and remembers the device, so WasRemoved can report it.
    /// </summary>
    public bool Remove(string name)
    {
        var key = BattleRepository.NameKey(name);
        using (_lock.EnterScope())
        {
            var player = _players.Find(p => p.Key == key);
            if (player is null) return false;

            _players.Remove(player);
            _removed.Add(player.Device);
            // The one who left may have been the last reply awaited.
            CloseIfAllAnswered();
            // A finalist who leaves the challenge: the other wins by default.
            if (_phase is QuizPhase.ChallengeStart or QuizPhase.Challenge)
            {
                // The finalist's position decides who wins by default; a leaving non-finalist
                // changes nothing here.
                var left = Array.IndexOf(_finalists, player);
                if (left >= 0) EndChallenge(1 - left);
            }
        }
        Changed?.Invoke();
        return true;
    }

    public bool WasRemoved(string device)
    {
        using (_lock.EnterScope()) return _removed.Contains(device);
    }

    /// <summary>The submission of the challenge is timestamped by the server when it arrives: the clock is not the player's to lie about.</summary>
    /// <param name="option">The option tapped in the guessing phase, or <see langword="null"/> to pass.</param>
    public string? ChallengeAnswer(string device, int step, int? option)
    {
        string? error;
        // Changed fires even when the submission is refused.
        using (_lock.EnterScope()) error = ChallengeAnswerLocked(device, step, option);
        Changed?.Invoke();
        return error;
    }

    string? ChallengeAnswerLocked(string device, int step, int? option)
    {
        // The client must echo the current step and act only while the clock runs.
        if (!Playing || step != _step) return "closed";
        if (_finalists[_turn].Device != device) return "not_your_turn";

        // Charges thinking time first; if that exhausts the clock, the challenge is over and the
        // reply is refused.
        Settle();
        if (_phase != QuizPhase.Challenge) return "closed";

        var song = _challenge[_song];
        switch (option)
        {
            case null:
                // A pass costs no penalty, only the time spent, and the song returns to this
                // player once the new songs run out.
                _passed[_turn].Enqueue(_song);
                NextSong();
                return null;
            // Out-of-range or already struck options are refused with no penalty.
            case var o when o is null || o < 0 || o >= song.Options.Count || _off.Contains(o.Value):
                return "bad_option";
            case var o when o == song.Correct:
                _right = true;
                // The clock stops because a deadline is set, and Tick passes the turn after the
                // reveal.
                _deadline = Now() + RevealMs;         // right: the answer shows, then the turn moves to the other
                break;
            default:
                // A wrong option is struck, the penalty comes off the clock, and the same player
                // stays on the song.
                _off.Add(option.Value);
                _clock[_turn] -= _rules.PenaltySeconds * GraceMs;
                if (_clock[_turn] <= 0) EndChallenge(1 - _turn);
                break;
        }
        return null;
    }

    void CloseIfAllAnswered()
    {
        if (_phase != QuizPhase.Question) return;
        var active = _players.Where(p => p.OutAt is null).ToList();
        // Closes early only when at least one active player exists and every active player has
        // locked a reply.
        if (active.Count > 0 && active.All(p => p.Answers.ContainsKey(_index)))
            CloseQuestion();
    }

    /// <summary>
    /// Linear in time with integer truncation: 5000 ms of 20000 gives 1000 - 500*5000/20000 = 875;
    /// Math.Max guards against a zero duration.
    /// </summary>
    public static int Points(long ms, long durationMs)
        => MaxPoints - (int)((MaxPoints - MinPoints) * Math.Clamp(ms, 0, durationMs) / Math.Max(1, durationMs));

    // Salvataggio -------------------------------------------------------------

    public string? Export()
    {
        // Saves the player's Answers and Pending dictionaries as they are.
        SavedPlayer Save(Player player) => new(player.Id, player.Device, player.Name, player.Points, player.Lives, player.OutAt, player.TotalMs, player.Answers, player.Pending);
        using (_lock.EnterScope())
        {
            if (_phase == QuizPhase.Off) return null;
            // While paused this is the frozen time, so Import's downtime covers the pause too, and
            // the game is re-paused at the import time.
            var now = Now();
            return JsonSerializer.Serialize(new Saved(
                now, Name, _rules, [.. _questions], [.. _challenge],
                [.. _players.Select(Save)], [.. _removed],
                _nextId, _phase, _auto, _index, _phaseStart, _deadline,
                [.. _finalists.Select(Save)], _clock, [.. _passed.Select(q => q.ToArray())],
                _off, _turn, _step, _nextSong, _song, _since, _right, _winner,
                Paused: _pausedAt > 0, Waiting: _waiting));
        }
    }

    /// <summary>The name and phase of a saved game: what offering to resume is based on.</summary>
    public static (string Name, QuizPhase Phase) Describe(string json)
    {
        // Reads only the name and phase, without touching the live game.
        var saved = JsonSerializer.Deserialize<Saved>(json) ?? throw new JsonException("Partita vuota.");
        return (saved.Name, saved.Phase);
    }

    public void Import(string json)
    {
        var saved = JsonSerializer.Deserialize<Saved>(json) ?? throw new JsonException("Partita vuota.");
        using (_lock.EnterScope())
        {
            var now = _now();
            // Saved at 100000 and imported at 160000 adds 60000 to _phaseStart, the deadline and
            // _since, so no timer runs while the game is offline.
            var downtime = now - saved.SavedAt;     // the time of the blackout counts for nobody

            // A game saved while paused comes back paused.
            _pausedAt = saved.Paused ? now : 0;
            Name = saved.Name;
            _rules = saved.Rules;
            _questions = saved.Questions;
            _challenge = saved.Challenge;
            _players.Clear();
            _players.AddRange(saved.Players.Select(Restore));
            // Finalists are re-linked to the restored players by Id, because ranking, Remove and
            // Me compare by reference; a finalist no longer listed gets a separate copy.
            _finalists = [.. saved.Finalists.Select(f => _players.Find(p => p.Id == f.Id) ?? Restore(f))];
            _removed.Clear(); _removed.UnionWith(saved.Removed);
            _nextId = saved.NextId;
            _phase = saved.Phase; _auto = saved.Auto; _index = saved.Index;
            _phaseStart = saved.PhaseStart + downtime;
            _deadline = saved.Deadline > 0 ? saved.Deadline + downtime : 0;
            // Copies into the existing two-slot array.
            saved.Clock.CopyTo(_clock, 0);
            for (var i = 0; i < _passed.Length; i++) _passed[i] = new(saved.Passed[i]);
            _off.Clear(); _off.AddRange(saved.Off);
            (_turn, _step, _nextSong, _song, _since, _right, _winner) = (saved.Turn, saved.Step, saved.NextSong, saved.Song, saved.Since + downtime, saved.Right, saved.Winner);
            _waiting = saved.Waiting;
        }
        Changed?.Invoke();
    }

    static Player Restore(SavedPlayer s)
    {
        var player = new Player(s.Id, s.Device, s.Name, s.Lives) { Points = s.Points, OutAt = s.OutAt, TotalMs = s.TotalMs };
        foreach (var (index, reply) in s.Answers) player.Answers[index] = reply;
        // Pending is optional in the JSON and treated as empty when absent.
        foreach (var (index, reply) in s.Pending ?? new Dictionary<int, Reply>()) player.Pending[index] = reply;
        return player;
    }

    // Stato -------------------------------------------------------------------

    public QuizSnapshot Snapshot()
    {
        using var _ = _lock.EnterScope();
        var now = Now();
        var question = _index >= 0 && _index < _questions.Count ? _questions[_index] : null;
        // Phases from Answer onward reveal per-option counts.
        var show = _phase >= QuizPhase.Answer;
        // Counts only locked answers, one slot per option.
        var distribution = question is not null && show ? new int[question.Options.Count] : [];
        foreach (var p in _players)
            if (distribution.Length > 0 && p.Answers.TryGetValue(_index, out var a))
                distribution[a.Option]++;

        var remaining = _phase switch
        {
            QuizPhase.Question => Math.Max(0, _phaseStart + QuestionMs - now),
            _ when _deadline > 0 => Math.Max(0, _deadline - now),
            _ => 0L,
        };

        // Ranks follow Ordered with the challenge winner, so finalists lead once one is decided.
        return new QuizSnapshot(
            _phase, _auto, _rules, _index, _questions.Count, remaining, question,
            _players.Count(p => p.Answers.ContainsKey(_index)), _players.Count(p => p.OutAt is null),
            distribution, [.. _players.Select(p => p.Name)], Rank(Ordered(_players, _rules.Mode, _winner)),
            _challenge.Count, ChallengeNow(now), Paused: _pausedAt > 0);
    }

    QuizChallenge? ChallengeNow(long now)
    {
        if (_phase is not (QuizPhase.ChallengeStart or QuizPhase.Challenge or QuizPhase.ChallengeOver))
            return null;

        var running = Playing;
        // Before the challenge starts, _clock is not yet filled, so full clocks are shown; while
        // running, the live deduction is shown.
        var clock = _phase == QuizPhase.ChallengeStart
            ? new long[] { _rules.ChallengeSeconds * GraceMs, _rules.ChallengeSeconds * GraceMs }
            : _clock.Select((ms, i) => running && i == _turn ? Math.Max(0, ms - (now - _since)) : ms).ToArray();
        // The last flag is true while the countdown before play is in progress.
        return new QuizChallenge([.. _finalists.Select(p => p.Name)], clock, _turn, _step,
            // The song shows while it is played and while its answer is revealed.
            running || (_phase == QuizPhase.Challenge && _right) ? _challenge[_song] : null,
            [.. _off], _right, _winner, _phase == QuizPhase.Challenge && _waiting,
            _phase == QuizPhase.Challenge && !_waiting && !_right && _deadline > 0);
    }

    public QuizMe? Me(string device)
    {
        using var _ = _lock.EnterScope();
        var player = _players.Find(p => p.Device == device);
        if (player is null) return null;

        var answer = player.Answers.GetValueOrDefault(_index);
        // Correctness is hidden until the reveal; players eliminated before this question get
        // null.
        var shows = _phase >= QuizPhase.Answer && _index >= 0;
        return new(player.Name, player.Points, player.Lives, player.OutAt,
            Ordered(_players, _rules.Mode, _winner).IndexOf(player) + 1,
            answer?.Option,
            shows && (player.OutAt is null || player.OutAt >= _index) ? answer?.Right ?? false : null,
            shows ? answer?.Points ?? 0 : 0,
            Array.IndexOf(_finalists, player) is >= 0 and var f ? f : null,
            _phase == QuizPhase.Question && answer is null ? player.Pending.GetValueOrDefault(_index)?.Option : null);
    }

    /// <summary>The ranking: the decided finalists first, then who lasted longer, points, time and arrival.</summary>
    List<Player> Ordered(IEnumerable<Player> players, QuizMode mode, int? winner)
        => players.OrderBy(p => winner switch
                {
                    { } w when p == _finalists[w] => 1,
                    { } w when p == _finalists[1 - w] => 2,
                    { } => 3,
                    _ => 0,
                })
            .ThenBy(p => Behind(p, mode, winner))
            .ThenByDescending(p => mode == QuizMode.Elimination ? p.OutAt ?? int.MaxValue : 0)
            .ThenByDescending(p => p.Points).ThenBy(p => p.TotalMs).ThenBy(p => p.Id).ToList();

    /// <summary>
    /// Numbers places 1-based in the given order; Ordered ends on Id, so no two players share a
    /// place.
    /// </summary>
    static List<QuizRank> Rank(List<Player> ordered)
        => [.. ordered.Select((p, i) => new QuizRank(i + 1, p.Name, p.Points, p.Lives, p.OutAt))];

    /// <summary>
    /// Mutable per-player game state, always accessed under the game's lock.
    /// </summary>
    sealed class Player(int id, string device, string name, int lives)
    {
        public int Id { get; } = id;
        public string Device { get; } = device;
        public string Name { get; } = name;
        /// <summary>
        /// Computed once from the name; Join and Remove match players by this key.
        /// </summary>
        public string Key { get; } = BattleRepository.NameKey(name);
        public int Points { get; set; }
        public int Lives { get; set; } = lives;
        /// <summary>
        /// Index of the question where lives reached 0; null while still in the game.
        /// </summary>
        public int? OutAt { get; set; }
        /// <summary>
        /// Sum of reply times, with the full question time charged for each unanswered question.
        /// </summary>
        public long TotalMs { get; set; }
        public Dictionary<int, Reply> Answers { get; } = [];

        /// <summary>A reply still allowed while the question is open: it is not locked in yet, so changing one's mind is fine.</summary>
        public Dictionary<int, Reply> Pending { get; } = [];
    }
    /// <summary>
    /// Ms is the accepted reply time and Points is 0 when the reply is wrong.
    /// </summary>
    sealed record Reply(int Option, long Ms, int Points, bool Right);
    sealed record SavedPlayer(int Id, string Device, string Name, int Points, int Lives, int? OutAt, long TotalMs, Dictionary<int, Reply> Answers,
        Dictionary<int, Reply>? Pending = null);
    /// <summary>
    /// The positional parameters form the JSON contract, so renaming or retyping one breaks reading
    /// saves already written; Paused and Waiting default to false when missing.
    /// </summary>
    sealed record Saved(
        long SavedAt, string Name, QuizRules Rules, List<QuizQuestion> Questions, List<QuizQuestion> Challenge,
        List<SavedPlayer> Players, List<string> Removed, int NextId,
        QuizPhase Phase, bool Auto, int Index, long PhaseStart, long Deadline,
        List<SavedPlayer> Finalists, long[] Clock, int[][] Passed, List<int> Off, int Turn, int Step, int NextSong, int Song, long Since, bool Right, int? Winner,
        bool Paused = false, bool Waiting = false);
}
