using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Mixing;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Services;

/// <summary>Where a preview was opened from: the text the window shows, and the queue request when it came from one.</summary>
public sealed record PreviewOrigin(string Text, long? QueueEntryId = null);

/// <summary>
/// The headphone preview: a song heard on its own output (Settings.PreviewDeviceId), through an
/// engine of its own, without touching the singer's player. On the karaoke's own device it stays
/// silent unless <see cref="ForceAudio"/> is set, since the room would hear it too.
/// </summary>
public sealed partial class PreviewService : ObservableObject
{
    /// <summary>How much of the intro is kept before the first line when going back to it.</summary>
    private const long FirstLineLeadMs = 2000;

    private readonly Dispatcher _ui;
    private readonly SongRepository _songs;
    private readonly SongMetaRepository _meta;
    private readonly AppSettings _settings;
    private readonly Func<AudioEngine> _mainEngine;
    private readonly DispatcherTimer _timer;
    private AudioEngine? _engine;
    private string? _engineFor;
    private bool _shared;
    private long? _firstLineMs;
    private int _loadToken;

    [ObservableProperty] private SongListItem? _current;
    [ObservableProperty] private PreviewOrigin? _origin;
    [ObservableProperty] private int _pitch;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private long _positionMs;
    [ObservableProperty] private long _durationMs;

    /// <summary>Plays through the karaoke's device as well, when the preview has no device of its own.</summary>
    [ObservableProperty] private bool _forceAudio;

    /// <summary>A song that cannot be played, or an output that does not open.</summary>
    public event Action<string>? Error;

    public PreviewService(Dispatcher ui, SongRepository songs, SongMetaRepository meta, AppSettings settings,
        Func<AudioEngine> mainEngine)
    {
        _ui = ui;
        _songs = songs;
        _meta = meta;
        _settings = settings;
        _mainEngine = mainEngine;
        // The position shown moves four times a second while something is open.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => Poll(), ui);
    }

    /// <summary>Opens a song in the preview and starts it, from <paramref name="startMs"/>.</summary>
    public async Task OpenAsync(SongListItem song, int pitch = 0, PreviewOrigin? origin = null, long startMs = 0)
    {
        // A load that ends after a newer one was asked for is dropped.
        var token = ++_loadToken;
        Current = song;
        Origin = origin;
        Pitch = pitch;
        IsPlaying = false;
        PositionMs = startMs;
        DurationMs = song.DurationMs;
        _firstLineMs = null;
        Deck deck;
        try { deck = Engine().DeckA; }
        catch (Exception ex)
        {
            Error?.Invoke(L.T("L'uscita dell'anteprima non si apre: {0}", ex.Message));
            return;
        }
        deck.Pause();
        var meta = _meta.Get(song.ContentKey);
        var codePage = meta.MidiSettings.CodePage ?? _settings.MidiCodePage;
        try
        {
            var (duration, firstLine) = await Task.Run(() =>
            {
                deck.Load(song.Path, startMs, meta.MidiSettings);
                deck.PitchSemitones = pitch;
                deck.Tempo = SongAdjust.TempoRatio(meta.Tempo);
                deck.Gain = SongAdjust.GainLinear(meta.GainDb);
                var length = deck.DurationMs;
                var lyrics = LyricsLoader.Load(song, length, codePage);
                // Where the first line is heard: its time less the song's sync offset.
                long? first = lyrics.Items.Count > 0 ? lyrics.Items[0].Timestamp - meta.SyncOffsetMs : null;
                return (length, first);
            });
            if (token != _loadToken) return;
            DurationMs = duration;
            _firstLineMs = firstLine;
            deck.Play();
            IsPlaying = true;
            _timer.Start();
        }
        catch (Exception ex)
        {
            if (token != _loadToken) return;
            Error?.Invoke(L.T("Impossibile riprodurre \"{0}\": {1}", song.DisplayName, ex.Message));
        }
    }

    public void TogglePlayPause()
    {
        if (_engine?.DeckA is not { IsLoaded: true } deck) return;
        if (deck.IsPlaying) deck.Pause(); else deck.Play();
        IsPlaying = deck.IsPlaying;
        if (IsPlaying) _timer.Start();
    }

    /// <summary>Moves the preview by <paramref name="ms"/>, within the song.</summary>
    public void SeekBy(long ms)
    {
        if (_engine?.DeckA is not { IsLoaded: true } deck) return;
        var to = Math.Clamp(_engine.AudibleMs(deck) + ms, 0, Math.Max(0, DurationMs));
        deck.Seek(to);
        PositionMs = to;
    }

    /// <summary>Back to a little before the first sung line; to the start when the song has no lyrics.</summary>
    public void GoToFirstLine()
    {
        if (_engine?.DeckA is not { IsLoaded: true } deck) return;
        var to = Math.Max(0, (_firstLineMs ?? 0) - FirstLineLeadMs);
        deck.Seek(to);
        PositionMs = to;
    }

    /// <summary>The preview's own volume, in percent.</summary>
    public void SetVolume(int percent) => ApplyVolume(percent);

    /// <summary>Re-reads the song from the library, so an edit to its details shows at once.</summary>
    public void RefreshCurrent()
    {
        if (Current is { } song && _songs.Get(song.Id) is { } updated) Current = updated;
    }

    /// <summary>Stops the preview and lets its output go.</summary>
    public void Close()
    {
        _loadToken++;
        _timer.Stop();
        var engine = _engine;
        _engine = null;
        _engineFor = null;
        engine?.Dispose();
        IsPlaying = false;
        Current = null;
        Origin = null;
    }

    partial void OnForceAudioChanged(bool value) => ApplyVolume(_settings.PreviewVolumePercent);

    /// <summary>
    /// The engine on the preview device, reopened when the setting names another one. Shared with
    /// the karaoke when it lands on the karaoke's own device.
    /// </summary>
    private AudioEngine Engine()
    {
        var wanted = _settings.PreviewDeviceId ?? "";
        if (_engine is not null && _engineFor == wanted) return _engine;
        _engine?.Dispose();
        _engine = null;
        var engine = new AudioEngine(string.IsNullOrEmpty(wanted) ? null : wanted, _settings.AudioLatencyMs);
        engine.DeckA.Ended += (_, _) => _ui.BeginInvoke(() =>
        {
            if (ReferenceEquals(_engine, engine)) Poll();
        });
        _engine = engine;
        _engineFor = wanted;
        _shared = engine.DeviceId == _mainEngine().DeviceId;
        ApplyVolume(_settings.PreviewVolumePercent);
        return engine;
    }

    private void ApplyVolume(int percent)
    {
        // On the karaoke's device the preview is heard only when asked for.
        if (_engine is { } engine)
            engine.Bus.Volume = _shared && !ForceAudio ? 0f : Math.Clamp(percent, 0, 100) / 100f;
    }

    private void Poll()
    {
        if (_engine?.DeckA is not { } deck)
        {
            _timer.Stop();
            return;
        }
        PositionMs = _engine.AudibleMs(deck);
        IsPlaying = deck.IsPlaying;
        if (!IsPlaying) _timer.Stop();
    }
}
