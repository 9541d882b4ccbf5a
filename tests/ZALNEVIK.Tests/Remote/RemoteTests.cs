/*
 * Drives the phone-facing HTTP endpoints end to end, with a RemoteServer built over real
 * repositories on a temp SQLite database, a quiz on a fixed clock and FakeControl in place of the
 * player. Each test turns on the pages it needs through SetSingersAsync, SetControlAsync or
 * SetQuizAsync. It then talks to the server from Phone clients, each with its own cookies. Results
 * are checked both in the JSON replies and directly in the queue, battle and quiz state the server
 * shares with the test. DisposeAsync stops the server before it releases pooled connections and
 * deletes the folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Quiz;
using ZALNEVIK.Remote;

namespace ZALNEVIK.Tests.Remote;

/// <summary>The phone pages' APIs, through a RemoteServer on a free port, reached on loopback.</summary>
public sealed class RemoteTests : IAsyncLifetime
{
    private readonly string dir = Directory.CreateTempSubdirectory("zalnevik-remote-").FullName;
    private readonly Database db;
    private readonly SongRepository songs;
    private readonly QueueRepository queue;
    private readonly BattleRepository battles;
    /// <summary>
    /// The quiz clock is frozen at 1000.
    /// </summary>
    private readonly QuizGame quiz = new(() => 1_000);
    private readonly FakeControl control = new();
    private readonly RemoteServer server;
    private readonly long song;
    /// <summary>
    /// RecordingEnabled returns this field, so a test can switch recording off after the server is
    /// built.
    /// </summary>
    private bool recording = true;

    public RemoteTests()
    {
        db = new Database(Path.Combine(dir, "library.db"));
        songs = new SongRepository(db);
        var playlists = new PlaylistRepository(db);
        queue = new QueueRepository(db);
        battles = new BattleRepository(db, queue);
        server = new RemoteServer(songs, playlists, queue, () => 3, new SingersPlaylist(queue, playlists), battles, () => false)
        {
            RecordingEnabled = () => recording,
            Quiz = quiz,
            Control = control,
        };
        song = AddSong("Ann", "One");
    }

    private long AddSong(string artist, string title)
    {
        var path = Path.Combine(dir, $"{artist} - {title}.mp3");
        songs.UpsertBatch([new SongRecord(path, null!, null!, SongKind.UsltLrc, artist, title, 200_000, 1, 1, path.ToLowerInvariant())]);
        return songs.GetByPath(path)!.Id;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await server.StopAsync();
        // Clearing the pool closes pooled SQLite connections so the database file can be deleted;
        // a delete that still fails with IOException is ignored.
        using (var c = db.Open()) SqliteConnection.ClearPool(c);
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    /// <summary>One phone: its own cookies, so its own device id.</summary>
    private HttpClient Phone() => new(new HttpClientHandler { CookieContainer = new(), UseProxy = false })
    {
        // Each client gets a fresh CookieContainer and no proxy, so two Phone() clients look like
        // two devices on the same loopback address.
        BaseAddress = new Uri($"http://localhost:{server.Port}"),
    };

    /// <summary>
    /// Error replies carry a JSON body whose "error" string is the code these tests compare
    /// against.
    /// </summary>
    private static async Task<string?> Error(HttpResponseMessage r) =>
        (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString();

    [Fact]
    public async Task Booking_from_the_singers_page_makes_a_pending_entry_and_a_wrong_pin_is_refused()
    {
        // Port 0 lets the server pick a free port, and the X-Pin header must match 1234.
        await server.SetSingersAsync(true, "1234", 0);
        using var phone = Phone();
        var booking = new { singer = " Ann ", songId = song, pitch = 9, record = true };

        phone.DefaultRequestHeaders.Add("X-Pin", "9999");
        var refused = await phone.PostAsJsonAsync("/api/book", booking);
        // A wrong pin gets 403 and nothing reaches the queue.
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Empty(queue.Active());

        // The old value is removed first because Add would put a second X-Pin value beside it.
        phone.DefaultRequestHeaders.Remove("X-Pin");
        phone.DefaultRequestHeaders.Add("X-Pin", "1234");
        (await phone.PostAsJsonAsync("/api/book", booking)).EnsureSuccessStatusCode();
        var entry = Assert.Single(queue.Active());
        // The name is trimmed, the entry waits as Pending from the remote source, pitch 9 is
        // stored as 3, and record stays on because recording is enabled.
        Assert.Equal((QueueStatus.Pending, "Ann", QueueRepository.SourceRemote, 3, true),
            (entry.Status, entry.Singer, entry.Source, entry.Pitch, entry.Record));
        // /api/mine finds the entry through this phone's cookie, so the same client has to ask.
        var mine = await phone.GetFromJsonAsync<JsonElement>("/api/mine");
        Assert.Equal(entry.Id, mine.GetProperty("entries")[0].GetProperty("id").GetInt64());
    }

    [Fact]
    public async Task Control_page_runs_a_command_with_the_current_key_and_refuses_an_old_key()
    {
        await server.SetControlAsync("old", 0);
        using var phone = Phone();
        (await phone.PostAsJsonAsync("/regia/run?key=old", new { type = "seek", ms = 5000 })).EnsureSuccessStatusCode();
        // The seek JSON reaches the control as a RemoteCommand.Seek of 5000 ms.
        Assert.Equal([new RemoteCommand.Seek(5000)], control.Commands);

        // Changing the key to "new" on the port already in use makes the old key fail straight
        // away.
        await server.SetControlAsync("new", server.Port);
        var refused = await phone.PostAsJsonAsync("/regia/run?key=old", new { type = "next" });
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        // The refused request never reaches the control, so there is still only one command.
        Assert.Single(control.Commands);
    }

    [Fact]
    public async Task A_phone_joins_the_quiz_and_its_answer_is_scored()
    {
        quiz.Open([new QuizQuestion(song, "Ann - One", QuizKind.Artist, false, 0, "", ["Bob", "Ann"], 1)],
            new QuizRules(StartSeconds: 0));
        await server.SetQuizAsync(true, 0);
        using var phone = Phone();
        (await phone.PostAsJsonAsync("/quiz/join", new { name = "Ann" })).EnsureSuccessStatusCode();
        quiz.Next();
        quiz.Tick();
        Assert.Equal(QuizPhase.Question, quiz.Phase);

        (await phone.PostAsJsonAsync("/quiz/answer", new { question = 0, option = 1, ms = 0 })).EnsureSuccessStatusCode();
        var state = await phone.GetFromJsonAsync<JsonElement>("/quiz/state");
        // Once the only joined player has answered option 1, Ann, the state shows the Answer
        // phase, with full points for a 0 ms answer.
        Assert.Equal("Answer", state.GetProperty("phase").GetString());
        Assert.Equal(QuizGame.MaxPoints, state.GetProperty("me").GetProperty("points").GetInt32());
        Assert.True(state.GetProperty("me").GetProperty("right").GetBoolean());
    }

    [Fact]
    public async Task A_battle_vote_counts_once_per_phone()
    {
        await server.SetSingersAsync(true, null, 0);
        // While registration is open, bookings from the singers page become battle entries.
        battles.OpenRegistration(maxEntries: 4, minutes: 10);
        using var ann = Phone();
        using var bob = Phone();
        (await ann.PostAsJsonAsync("/api/book", new { singer = "Ann", songId = song })).EnsureSuccessStatusCode();
        (await bob.PostAsJsonAsync("/api/book", new { singer = "Bob", songId = song })).EnsureSuccessStatusCode();
        // Phone bookings arrive as Pending, so they are approved before the battle starts.
        foreach (var e in queue.Active()) queue.Approve(e.Id);
        battles.Start();
        var annEntry = queue.Active().Single(e => e.Singer == "Ann").Id;

        (await bob.PostAsJsonAsync("/api/vote", new { name = "Bob", entryId = annEntry, stars = 3 })).EnsureSuccessStatusCode();
        (await bob.PostAsJsonAsync("/api/vote", new { name = "Bob", entryId = annEntry, stars = 2 })).EnsureSuccessStatusCode();
        // Bob's second vote replaces his first, leaving 2 stars rather than 5.
        Assert.Equal(2, battles.Ranking().Single(r => r.Entry.Id == annEntry).Stars);

        // Another phone from the same address, while the IP check is on.
        using var carl = Phone();
        var refused = await carl.PostAsJsonAsync("/api/vote", new { name = "Carl", entryId = annEntry, stars = 3 });
        // All phones share the loopback address, so a second phone's vote is refused with ip_used
        // and the stars stay at 2.
        Assert.Equal("ip_used", await Error(refused));
        Assert.Equal(2, battles.Ranking().Single(r => r.Entry.Id == annEntry).Stars);
    }

    [Fact]
    public void QrModules_gives_a_square_matrix_for_a_url()
    {
        var modules = LanInfo.QrModules(LanInfo.ControlUrl("localhost", 8080, new string('a', 32)));
        // Every row is as long as the matrix has rows, and at least one module is set.
        Assert.All(modules, row => Assert.Equal(modules.Length, row.Length));
        Assert.Contains(modules, row => row.Contains(true));
        // The PNG bytes begin with the standard PNG file signature.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, LanInfo.QrPng("http://localhost:8080")[..4]);
    }

    // Rules and error paths -----------------------------------------------------------------

    [Fact]
    public async Task The_listener_serves_only_the_pages_that_are_on_and_lets_the_port_go_with_the_last()
    {
        await server.SetSingersAsync(true, null, 0);
        // Passing server.Port puts the quiz on the listener the singers page opened.
        await server.SetQuizAsync(true, server.Port);
        using var phone = Phone();
        // The control page is off, so even a request with a key gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await phone.GetAsync("/regia?key=x")).StatusCode);

        await server.SetSingersAsync(false);
        // With singers off the listener keeps running for the quiz, but the singers page and its
        // API answer 404.
        Assert.True(server.IsRunning);
        Assert.Equal(HttpStatusCode.NotFound, (await phone.GetAsync("/")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await phone.GetAsync("/api/songs")).StatusCode);
        Assert.Contains("<html", await phone.GetStringAsync("/quiz"));

        await server.SetQuizAsync(false, 0);
        // Turning off the last page stops the listener.
        Assert.False(server.IsRunning);
    }

    [Fact]
    public async Task Bookings_are_refused_by_the_queue_and_battle_rules()
    {
        recording = false;
        await server.SetSingersAsync(true, null, 0);
        using var ann = Phone();
        using var other = Phone();
        (await ann.PostAsJsonAsync("/api/book", new { singer = "Ann", songId = song, record = true })).EnsureSuccessStatusCode();
        // With recording off, a record request is still accepted but stored as false.
        Assert.False(Assert.Single(queue.Active()).Record);

        // Singer names are compared without regard to case, so "ann" from another phone is taken.
        Assert.Equal("singer_taken", await Error(await other.PostAsJsonAsync("/api/book", new { singer = "ann", songId = song })));
        Assert.Equal("bad_name", await Error(await other.PostAsJsonAsync("/api/book", new { singer = " ", songId = song })));
        Assert.Equal("not_found", await Error(await other.PostAsJsonAsync("/api/book", new { singer = "Bob", songId = 999 })));

        // With a battle open for one entry, Ann's next booking takes the only place. A repeat then
        // gets already_registered, another singer gets full, and after Start a booking gets
        // registration_closed.
        battles.OpenRegistration(maxEntries: 1, minutes: 10);
        (await ann.PostAsJsonAsync("/api/book", new { singer = "Ann", songId = song })).EnsureSuccessStatusCode();
        Assert.Equal("already_registered", await Error(await ann.PostAsJsonAsync("/api/book", new { singer = "Ann", songId = song })));
        Assert.Equal("full", await Error(await other.PostAsJsonAsync("/api/book", new { singer = "Bob", songId = song })));
        battles.Start();
        Assert.Equal("registration_closed", await Error(await other.PostAsJsonAsync("/api/book", new { singer = "Bob", songId = song })));
    }

    [Fact]
    public async Task Control_refuses_what_it_cannot_run()
    {
        await server.SetControlAsync("key", 0);
        using var phone = Phone();
        Assert.Equal("bad_command", await Error(await phone.PostAsJsonAsync("/regia/run?key=key", new { type = "dance" })));
        // FakeControl returns false for Stop, which the server reports as refused.
        Assert.Equal("refused", await Error(await phone.PostAsJsonAsync("/regia/run?key=key", new { type = "stop" })));
    }

    [Fact]
    public async Task The_control_page_gets_the_state_pushed_until_the_key_changes()
    {
        await server.SetControlAsync("key", 0);
        using var phone = Phone();
        using var response = await phone.GetAsync("/regia/events?key=key", HttpCompletionOption.ResponseHeadersRead);
        using var events = new StreamReader(await response.Content.ReadAsStreamAsync());
        // Each state arrives as a server-sent event, a "data: " line and then a blank line, which
        // the second read takes.
        Assert.StartsWith("data: ", await events.ReadLineAsync());
        await events.ReadLineAsync();

        control.Change(RemotePlayerState.Empty with { Title = "One", IsIdle = false });
        // Raising StateChanged makes the server push the new state as JSON.
        Assert.Contains("\"title\":\"One\"", await events.ReadLineAsync());
        await events.ReadLineAsync();

        await server.SetControlAsync("new", server.Port);
        // Changing the key ends the stream, so the read returns null; the ten-second wait keeps a
        // stuck stream from hanging the test.
        Assert.Null(await events.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task During_a_question_phones_do_not_see_the_answer_and_strangers_cannot_reply()
    {
        quiz.Open([new QuizQuestion(song, "Ann - One", QuizKind.Artist, false, 0, "", ["Bob", "Ann"], 1)],
            new QuizRules(StartSeconds: 0));
        await server.SetQuizAsync(true, 0);
        using var ann = Phone();
        using var stranger = Phone();
        (await ann.PostAsJsonAsync("/quiz/join", new { name = "Ann" })).EnsureSuccessStatusCode();
        quiz.Next();
        quiz.Tick();

        var state = await stranger.GetFromJsonAsync<JsonElement>("/quiz/state");
        // A phone that has not joined still sees the question but with correct as null, and its
        // answer is refused with not_joined.
        Assert.Equal(JsonValueKind.Null, state.GetProperty("question").GetProperty("correct").ValueKind);
        Assert.Equal("not_joined", await Error(await stranger.PostAsJsonAsync("/quiz/answer", new { question = 0, option = 1, ms = 0 })));
    }

    /// <summary>
    /// Keeps every command it is given and lets a test push a new player state.
    /// </summary>
    private sealed class FakeControl : IRemoteControl
    {
        public RemotePlayerState State { get; private set; } = RemotePlayerState.Empty;
        public event Action? StateChanged;
        public List<RemoteCommand> Commands { get; } = [];

        public void Change(RemotePlayerState state)
        {
            State = state;
            // State is set before the event fires, so handlers read the new value.
            StateChanged?.Invoke();
        }

        /// <summary>Stop is refused, the way the player refuses what it cannot do.</summary>
        public Task<bool> RunAsync(RemoteCommand command, CancellationToken ct)
        {
            Commands.Add(command);
            return Task.FromResult(command is not RemoteCommand.Stop);
        }
    }
}
