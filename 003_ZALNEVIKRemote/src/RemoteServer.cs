using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Quiz;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.Remote;

/// <summary>
/// The HTTP server the phones reach on the local network. One listener on one port serves the
/// singers' page at <c>/</c>, the control page at <c>/regia</c> (only with the current key) and
/// the quiz at <c>/quiz</c>; it runs while at least one of them is on.
/// </summary>
public sealed class RemoteServer
{
    /// <summary>The cookie that tells one phone from another (the queue's and the quiz's device id).</summary>
    private const string DeviceCookie = "zdev";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly SongRepository _songs;
    private readonly PlaylistRepository _playlists;
    private readonly QueueRepository _queue;
    private readonly Func<int> _maxPitch;
    private readonly SingersPlaylist _singersPlaylist;
    private readonly BattleRepository _battles;
    private readonly Func<bool> _fuzzy;

    /// <summary>Start and stop never overlap, whichever thread asks.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>The control pages listening for pushes; completing a channel ends its stream.</summary>
    private readonly ConcurrentDictionary<Channel<string>, byte> _streams = new();
    private WebApplication? _app;
    private volatile string? _pin;
    private volatile string? _key;
    private volatile bool _quizOn;
    private IRemoteControl? _control;

    public RemoteServer(SongRepository songs, PlaylistRepository playlists, QueueRepository singers,
        Func<int> maxPitchSemitones, SingersPlaylist singersPlaylist, BattleRepository battles, Func<bool> fuzzySearch)
    {
        _songs = songs;
        _playlists = playlists;
        _queue = singers;
        _maxPitch = maxPitchSemitones;
        _singersPlaylist = singersPlaylist;
        _battles = battles;
        _fuzzy = fuzzySearch;
    }

    /// <summary>Whether phones may ask for their song to be recorded.</summary>
    public Func<bool> RecordingEnabled { get; init; } = () => false;

    /// <summary>The venue's name shown on the pages.</summary>
    public Func<string> ScreenName { get; init; } = () => "";

    /// <summary>The control page's lock: seconds to hold to unlock, and seconds untouched before it locks (0 = never).</summary>
    public Func<(int holdSeconds, int autoLockSeconds)> LockSettings { get; init; } = () => (0, 0);

    public Func<(string? name, string? password)> Wifi { get; init; } = () => (null, null);

    /// <summary>The game the quiz page plays.</summary>
    public QuizGame Quiz { get; init; } = new();

    /// <summary>The player the control page drives; its state is pushed to the control pages whenever it changes.</summary>
    public IRemoteControl? Control
    {
        get => _control;
        set
        {
            if (_control is not null) _control.StateChanged -= Push;
            _control = value;
            if (value is not null) value.StateChanged += Push;
        }
    }

    public bool IsRunning => _app is not null;

    /// <summary>The port actually bound (port 0 asks the system for a free one).</summary>
    public int Port { get; private set; }

    public bool IsSingersOpen { get; private set; }

    public bool IsControlOn => _key is not null;

    /// <summary>Opens or closes the singers' page, with a PIN when one is given. Throws when the port cannot be bound.</summary>
    public Task SetSingersAsync(bool on, string? pin = null, int port = 0) => SwitchAsync(on, port, () =>
    {
        IsSingersOpen = on;
        _pin = on && !string.IsNullOrWhiteSpace(pin) ? pin.Trim() : null;
    });

    /// <summary>A key turns the control page on; a new key shuts out the phones holding the old one; null turns it off.</summary>
    public Task SetControlAsync(string? key, int port = 0) => SwitchAsync(key is not null, port, () =>
    {
        if (key == _key) return;
        _key = key;
        CloseStreams();
    });

    public Task SetQuizAsync(bool on, int port) => SwitchAsync(on, port, () => _quizOn = on);

    /// <summary>The screen name, the lock and the Wi-Fi changed: the connected control pages get them again.</summary>
    public void ControlSettingsChanged() => Push();

    public Task StopAsync() => SwitchAsync(false, 0, () =>
    {
        IsSingersOpen = false;
        _pin = null;
        _key = null;
        _quizOn = false;
    });

    private async Task SwitchAsync(bool on, int port, Action apply)
    {
        await _gate.WaitAsync();
        try
        {
            if (on && _app is null) await StartAsync(port);
            apply();
            // Nothing left on: the port is let go, so it can be changed.
            if (!IsSingersOpen && _key is null && !_quizOn && _app is { } app)
            {
                _app = null;
                CloseStreams();
                await app.StopAsync();
                await app.DisposeAsync();
            }
        }
        finally { _gate.Release(); }
    }

    private async Task StartAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // The App's process owns Ctrl+C and the stop signals; the server stops only through StopAsync.
        builder.Services.AddSingleton<IHostLifetime, NoLifetime>();
        // All addresses, so phones on the local network reach it.
        builder.WebHost.UseKestrel(k => k.ListenAnyIP(port)).UseShutdownTimeout(TimeSpan.FromSeconds(2));
        var app = builder.Build();
        Map(app);
        try { await app.StartAsync(); }
        catch
        {
            await app.DisposeAsync();
            throw;
        }
        Port = new Uri(app.Urls.First()).Port;
        _app = app;
    }

    // Routes ------------------------------------------------------------------

    private void Map(WebApplication app)
    {
        app.Use((c, next) =>
        {
            if (!c.Request.Cookies.TryGetValue(DeviceCookie, out var id) || string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                c.Response.Cookies.Append(DeviceCookie, id, new CookieOptions { MaxAge = TimeSpan.FromDays(365), HttpOnly = true });
            }
            c.Items[DeviceCookie] = id;
            return next(c);
        });

        // Singers -------------------------------------------------------------
        app.MapGet("/", () => IsSingersOpen ? Page("singers.html") : Results.NotFound());
        app.MapGet("/info", () => new
        {
            screen = ScreenName(),
            wifi = WifiText(),
            pin = _pin is not null,
            record = RecordingEnabled(),
            maxPitch = _maxPitch(),
        });
        var api = app.MapGroup("/api").AddEndpointFilter(async (f, next) =>
            !IsSingersOpen ? Results.NotFound()
            : _pin is { } pin && f.HttpContext.Request.Headers["X-Pin"] != pin ? Results.Json(new { error = "pin" }, statusCode: 403)
            : await next(f));
        api.MapGet("/songs", (string? q) =>
            _songs.Search(new SongQuery(q, NotWorking: NotWorkingFilter.OnlyWorking, Limit: 50, Fuzzy: _fuzzy())).Select(Song));
        api.MapGet("/playlist", () => new
        {
            shared = _playlists.SharedPlaylistId() is { } id ? _playlists.Items(id).Select(e => Song(e.Song)) : [],
            // Tonight's songs, the latest first, to sing again with one tap.
            recent = _playlists.Items(_singersPlaylist.Activate()).TakeLast(SingersPlaylist.RecentInMenu).Reverse().Select(e => Song(e.Song)),
        });
        api.MapPost("/book", (Booking b, HttpContext c) => Book(b, Device(c)));
        api.MapGet("/mine", (HttpContext c) => new
        {
            singer = _queue.LockedSinger(Device(c)),
            entries = _queue.OfDevice(Device(c)).Select(e => new
            {
                e.Id, e.Singer, song = e.SongText, e.Status, e.RejectReason, e.RejectText, e.Pitch, e.Record, e.Battle,
            }),
        });
        api.MapDelete("/mine/{id:long}", (long id, HttpContext c) =>
            _queue.DeleteOwn(id, Device(c)) ? Results.Ok() : Refuse("not_found"));
        api.MapGet("/battle", (HttpContext c) => Battle(Device(c)));
        api.MapPost("/vote", (Vote v, HttpContext c) =>
            _battles.Vote(Device(c), Ip(c), v.Name ?? "", v.EntryId, v.Stars) is { } error ? Refuse(error) : Results.Ok());

        // Control -------------------------------------------------------------
        app.MapGet("/regia", (HttpContext c) => KeyOk(c) ? Page("regia.html")
            : Results.Text("Chiave non valida: inquadra di nuovo il QR della regia.", "text/plain; charset=utf-8", statusCode: 403));
        var regia = app.MapGroup("/regia").AddEndpointFilter(async (f, next) =>
            KeyOk(f.HttpContext) ? await next(f) : Results.Json(new { error = "key" }, statusCode: 403));
        regia.MapGet("/state", () => Results.Text(Payload(), "application/json"));
        regia.MapGet("/queue", () => _queue.Active().Select(e => new { e.Id, e.Singer, song = e.SongText, e.Status, e.Pitch }));
        regia.MapPost("/run", async (HttpContext c) =>
        {
            RemoteCommand? command;
            try { command = await c.Request.ReadFromJsonAsync<RemoteCommand>(Json, c.RequestAborted); }
            catch (Exception e) when (e is JsonException or NotSupportedException) { return Refuse("bad_command"); }
            if (command is null || Control is not { } control) return Refuse("refused");
            return await control.RunAsync(command, c.RequestAborted) ? Results.Ok() : Refuse("refused");
        });
        regia.MapGet("/events", Events);

        // Quiz ----------------------------------------------------------------
        app.MapGet("/quiz", () => _quizOn ? Page("quiz.html") : Results.NotFound());
        var quiz = app.MapGroup("/quiz").AddEndpointFilter(async (f, next) => _quizOn ? await next(f) : Results.NotFound());
        quiz.MapGet("/state", (HttpContext c) => QuizState(Device(c)));
        quiz.MapPost("/join", (QuizJoin j, HttpContext c) => Done(Quiz.Join(Device(c), j.Name ?? "")));
        quiz.MapPost("/answer", (QuizAnswer a, HttpContext c) =>
            Done(Quiz.Answer(Device(c), a.Question, a.Option, a.Ms, a.Locked ?? true)));
        quiz.MapPost("/challenge", (QuizTap t, HttpContext c) => Done(Quiz.ChallengeAnswer(Device(c), t.Step, t.Option)));
    }

    private sealed class NoLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }

    private sealed record Booking(string? Singer, long SongId, int? Pitch, bool Record);
    private sealed record Vote(string? Name, long EntryId, int Stars);
    private sealed record QuizJoin(string? Name);
    private sealed record QuizAnswer(int Question, int Option, long Ms, bool? Locked);
    private sealed record QuizTap(int Step, int? Option);

    // Singers -----------------------------------------------------------------

    private IResult Book(Booking b, string device)
    {
        var singer = (b.Singer ?? "").Trim();
        if (singer.Length == 0) return Refuse("bad_name");
        if (_songs.Get(b.SongId) is null) return Refuse("not_found");
        if (_queue.SingerRefused(singer, device) is { } refused) return Refuse(refused);
        // While a battle is on, the queue is the battle's: a booking is a registration.
        if (_battles.IsOn)
        {
            if (!_battles.RegistrationOpen) return Refuse("registration_closed");
            if (_battles.HasEntry(device)) return Refuse("already_registered");
            if (_battles.FreeSeats() == 0) return Refuse("full");
        }
        var max = _maxPitch();
        var id = _queue.Add(singer, b.SongId, QueueRepository.SourceRemote, device,
            pitch: b.Pitch is { } p ? Math.Clamp(p, -max, max) : null, record: b.Record && RecordingEnabled());
        return Results.Ok(new { id });
    }

    private object Battle(string device)
    {
        var (name, stars) = _battles.Ballot(device);
        return new
        {
            phase = _battles.Phase,
            registration = _battles.RegistrationOpen,
            voting = _battles.VotingOpen,
            remainingMs = _battles.RemainingMs,
            freeSeats = _battles.FreeSeats(),
            contestants = _battles.VotingOpen ? _battles.Contestants().Select(e => new { e.Id, e.Singer, song = e.SongText }) : [],
            name,
            stars,
            ranking = _battles.State.ResultsSent ? _battles.Ranking().Select(r => new { r.Position, r.Entry.Singer, r.Stars }) : [],
        };
    }

    private static object Song(SongListItem s) => new { s.Id, s.Artist, s.Title };

    // Control -----------------------------------------------------------------

    private bool KeyOk(HttpContext c) => _key is { } key && c.Request.Query["key"] == key;

    /// <summary>What the control page shows: the player's state, the venue and the lock.</summary>
    private string Payload()
    {
        var state = Control?.State ?? RemotePlayerState.Empty;
        var (hold, autoLock) = LockSettings();
        return JsonSerializer.Serialize(new
        {
            state,
            positionMs = state.PositionAt(Environment.TickCount64),
            screen = ScreenName(),
            wifi = WifiText(),
            hold,
            autoLock,
        }, Json);
    }

    private void Push()
    {
        if (_streams.IsEmpty) return;
        var message = Payload();
        foreach (var stream in _streams.Keys) stream.Writer.TryWrite(message);
    }

    private void CloseStreams()
    {
        foreach (var stream in _streams.Keys) stream.Writer.TryComplete();
    }

    /// <summary>Server-sent events: the payload now and at every change, until the key changes or the phone leaves.</summary>
    private async Task Events(HttpContext c)
    {
        var stream = Channel.CreateUnbounded<string>();
        _streams[stream] = 0;
        try
        {
            // The key may have changed since the filter looked.
            if (!KeyOk(c)) return;
            c.Response.ContentType = "text/event-stream";
            stream.Writer.TryWrite(Payload());
            await foreach (var message in stream.Reader.ReadAllAsync(c.RequestAborted))
            {
                await c.Response.WriteAsync("data: " + message + "\n\n", c.RequestAborted);
                await c.Response.Body.FlushAsync(c.RequestAborted);
            }
        }
        catch (OperationCanceledException) { }
        finally { _streams.TryRemove(stream, out _); }
    }

    // Quiz --------------------------------------------------------------------

    private object QuizState(string device)
    {
        var s = Quiz.Snapshot();
        var q = s.Question;
        var ch = s.Challenge;
        return new
        {
            phase = s.Phase.ToString(),
            s.Index,
            s.Count,
            s.RemainingMs,
            questionMs = s.Rules.QuestionSeconds * QuizGame.GraceMs,
            s.Paused,
            // The right option only once the answers are closed.
            question = q is null ? null : new { q.Prompt, q.Options, correct = s.Phase >= QuizPhase.Answer ? q.Correct : (int?)null },
            me = Quiz.Me(device),
            removed = Quiz.WasRemoved(device),
            s.Ranking,
            challenge = ch is null ? null : new
            {
                ch.Names, ch.ClockMs, ch.Turn, ch.Step, ch.Off, ch.Right, ch.Winner, ch.Waiting, ch.Countdown,
                options = ch.Question?.Options,
                correct = ch.Right ? ch.Question?.Correct : null,
            },
        };
    }

    // Helpers -----------------------------------------------------------------

    private string? WifiText()
    {
        var (name, password) = Wifi();
        return WifiInfo.Text(name, password);
    }

    private static string Device(HttpContext c) => (string)c.Items[DeviceCookie]!;

    private static string Ip(HttpContext c) =>
        c.Connection.RemoteIpAddress is { } ip ? (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString() : "";

    private static IResult Refuse(string error) => Results.Json(new { error }, statusCode: StatusCodes.Status400BadRequest);

    private static IResult Done(string? error) => error is null ? Results.Ok() : Refuse(error);

    private static readonly ConcurrentDictionary<string, string> Pages = new();

    /// <summary>The pages are embedded in this assembly under their file names.</summary>
    private static IResult Page(string name) => Results.Content(Pages.GetOrAdd(name, n =>
    {
        using var s = typeof(RemoteServer).Assembly.GetManifestResourceStream(n)!;
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }), "text/html; charset=utf-8");
}
