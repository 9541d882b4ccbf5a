/*
 * Plays shuffled songs from one playlist on two background decks while the main player is idle,
 * alternating between the decks so the outgoing song fades out as the next one fades in. The on
 * switch, the module setting, blocking, silencing and the player's idle state all feed Update,
 * which either stops playback or arms a two-second start timer whose tick calls StartAsync. A 250
 * ms watch timer preloads the next song onto the other deck shortly before the end and crossfades
 * into it, and a deck's Ended event acts as a fallback. A shared token counter makes async loads
 * discard their result once playback has stopped or restarted.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Mixing;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Services;

public sealed partial class BackgroundMusic : ObservableObject
{
    private const int StartDelayMs = 2000;
    private const int FadeInMs = 3000;
    private const int FadeOutMs = 1500;
    private const int CrossfadeMs = 6000;
    /// <summary>
    /// Preloading begins when the remaining time is at most CrossfadeMs + PreloadMarginMs, so 16 s
    /// before the end, and the crossfade starts at 6 s.
    /// </summary>
    private const long PreloadMarginMs = 10000;
    /// <summary>
    /// Passed with the deck duration to ShuffleBag.RandomStartMs when the first song seeks to a
    /// random point.
    /// </summary>
    private const long StartTailMs = 36000;

    private readonly Dispatcher _ui;
    private readonly PlayerService _player;
    private readonly PlaylistRepository _playlists;
    private readonly SongMetaRepository _meta;
    private readonly AppSettings _settings;
    private readonly Action _save;
    private readonly ShuffleBag _bag = new();
    private readonly DispatcherTimer _startTimer;
    private readonly DispatcherTimer _watch;

    /// <summary>
    /// _preparing is true while PrepareNextAsync loads onto the other deck, and StartAsync and
    /// OnDeckEnded wait for it.
    /// </summary>
    private bool _blocked, _silenced, _playing, _nextReady, _preparing;
    /// <summary>
    /// _token is incremented by StartAsync and Stop, and async work compares it with the value it
    /// captured to detect cancellation; _current is 0 or 1 and indexes Decks.
    /// </summary>
    private int _token, _current;
    private SongListItem? _nextSong;
    /// <summary>
    /// An item id set by Play, which the next LoadNextAsync prefers and always clears.
    /// </summary>
    private long? _requested;

    public BackgroundMusic(Dispatcher ui, PlayerService player, PlaylistRepository playlists, SongMetaRepository meta, long playlistId, AppSettings settings, Action save)
    {
        _ui = ui; _player = player; _playlists = playlists; _meta = meta; PlaylistId = playlistId; _settings = settings; _save = save; _volume = settings.BackgroundMusicVolumePercent;
        _startTimer = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = TimeSpan.FromMilliseconds(StartDelayMs) };
        // The timer runs once, and CanPlay is checked again because state may have changed during
        // the delay.
        _startTimer.Tick += (_, _) => { _startTimer.Stop(); if (CanPlay && !_playing) _ = StartAsync(); };
        _watch = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = TimeSpan.FromMilliseconds(250) };
        _watch.Tick += (_, _) => OnWatch();
        Hook(player.Engine);
        // The new engine's decks are hooked, and a running playback is stopped and restarted after
        // the start delay on those decks.
        player.EngineReplaced += () => { Hook(_player.Engine); if (_playing) { Stop(); Update(); } };
        player.PropertyChanged += OnPlayerChanged;
        // Marshalled to the UI thread, so a playlist that was empty and stopped can start once a
        // song is added to it.
        playlists.SongAdded += id => { if (id == PlaylistId) _ui.BeginInvoke(() => { if (!_playing) Update(); }); };
    }

    public long PlaylistId { get; }
    public bool Enabled => _settings.Modules.Background;
    private bool CanPlay => IsOn && Enabled && _player.IsIdle && !_blocked && !_silenced;

    [ObservableProperty] private int _volume;
    [ObservableProperty] private string? _nowPlaying;
    [ObservableProperty] private bool _isOn;

    private IReadOnlyList<Deck> Decks => _player.Engine.BackgroundDecks;
    private Deck Current => Decks[_current];
    private Deck Other => Decks[1 - _current];

    /// <summary>
    /// Clamps to 0–100, saves it and applies it as a linear deck volume, for example 75 becomes
    /// 0.75.
    /// </summary>
    partial void OnVolumeChanged(int value)
    {
        value = Math.Clamp(value, 0, 100);
        _settings.BackgroundMusicVolumePercent = value;
        _save();
        foreach (var d in Decks) d.Volume = value / 100f;
    }

    partial void OnIsOnChanged(bool value)
    {
        // Switching on while the module is disabled flips it back, and the nested change to false
        // runs Stop.
        if (value && !Enabled) { IsOn = false; return; }
        // An explicit toggle clears silencing and cancels a pending delayed start, and a switch-on
        // starts at once without the delay.
        _startTimer.Stop(); _silenced = false;
        if (!value) Stop(); else if (CanPlay && !_playing) _ = StartAsync();
    }

    public void SetBlocked(bool blocked)
    {
        if (blocked == _blocked) return;
        _blocked = blocked; Update();
    }

    public void Silence() { _silenced = true; Update(); }
    public void Wake() { _silenced = false; Update(); }

    /// <summary>
    /// Each call that can play but isn't playing restarts the full two-second countdown.
    /// </summary>
    private void Update()
    {
        _startTimer.Stop();
        if (!CanPlay) { Stop(); return; }
        if (!_playing) _startTimer.Start();
    }

    public bool Play(long itemId)
    {
        _requested = itemId; _silenced = false;
        // Setting IsOn runs OnIsOnChanged, which starts playback and picks up _requested, and the
        // result reports whether playing was possible.
        if (!IsOn) { IsOn = true; return CanPlay; }
        if (!CanPlay) return false;
        _startTimer.Stop();
        _ = StartAsync();
        return true;
    }

    private async Task StartAsync()
    {
        if (!Enabled) return;
        // The new token cancels earlier starts and preparations, and clearing _nextReady keeps a
        // preloaded song on the other deck from being crossfaded in.
        int token = ++_token; _playing = true; _nextReady = false;
        while (_preparing) await Task.Delay(50);
        if (token != _token) return;
        // The song loads onto the spare deck so a deck still sounding keeps playing until the
        // fade-out below.
        int index = 1 - _current;
        var song = await LoadNextAsync(Decks[index], token, randomStart: true);
        if (token != _token) return;
        // No playable song could be loaded, so clearing _playing lets a later Update try again.
        if (song is null) { _playing = false; return; }
        var old = Current; _current = index;
        PlayCurrent(song, FadeInMs);
        if (old.IsPlaying) old.FadeTo(0, FadeInMs, pauseWhenDone: true);
        _watch.Start();
    }

    private void OnPlayerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PlayerService.IsIdle)) return;
        // Leaving idle ends silencing, so the next idle period can resume music.
        if (!_player.IsIdle) _silenced = false;
        Update();
    }

    private void Stop()
    {
        // The token is bumped even when nothing is playing, so pending loads are discarded.
        ++_token; _watch.Stop();
        if (!_playing) return;
        _playing = false; _nextReady = false; NowPlaying = null;
        foreach (var d in Decks) if (d.IsPlaying) d.FadeTo(0, FadeOutMs, pauseWhenDone: true, false);
    }

    /// <summary>
    /// The envelope starts at 0 and ramps to 1 over fadeInMs, separate from the user volume set
    /// just before.
    /// </summary>
    private void PlayCurrent(SongListItem song, int fadeInMs)
    {
        var deck = Current;
        deck.Volume = Volume / 100f;
        deck.SetEnvelopeGain(0);
        deck.Play();
        deck.FadeTo(1f, fadeInMs);
        NowPlaying = song.DisplayName;
    }

    private async Task<SongListItem?> LoadNextAsync(Deck deck, int token, bool randomStart)
    {
        // Maps item id to song and skips missing or non-working songs; an empty map skips the loop
        // and returns null.
        var songs = _playlists.Items(PlaylistId).Where(e => !e.Song.Missing && !e.Song.NotWorking).ToDictionary(e => e.ItemId, e => e.Song);
        int attempt = 0;
        while (attempt < songs.Count)
        {
            // A requested id counts only if it is in the filtered map, otherwise the shuffle bag
            // picks.
            bool requested = _requested is { } r && songs.ContainsKey(r);
            long? id = requested ? _requested : _bag.Next(songs.Keys);
            _requested = null;
            if (id is null) break;
            var song = songs[id.Value];
            // Only a shuffled pick from StartAsync seeks randomly, while requested songs and
            // preloaded next songs start from 0.
            bool seek = randomStart && !requested;
            try
            {
                // Loading and metadata work run on the thread pool, and pitch and tempo are reset
                // so each song plays unaltered.
                await Task.Run(() =>
                {
                    var meta = _meta.Get(song.ContentKey);
                    deck.Load(song.Path, 0, meta.MidiSettings);
                    deck.PitchSemitones = 0;
                    deck.Tempo = 1;
                    deck.Gain = SongAdjust.GainLinear(meta.GainDb);
                    deck.Normalization = Normalization.Gain(song, meta, _meta, _settings);
                    if (seek) deck.Seek(ShuffleBag.RandomStartMs(deck.DurationMs, StartTailMs, Random.Shared));
                });
                // A load that finishes after cancellation returns null.
                return token == _token ? song : null;
            }
            catch (Exception ex)
            {
                App.Log(ex);
                // A failed load is logged, then another song is tried unless cancelled, with at
                // most one attempt per song in the map.
                if (token != _token) return null;
                attempt++;
            }
        }
        return null;
    }

    private void OnWatch()
    {
        if (!_playing) { _watch.Stop(); return; }
        var deck = Current;
        if (!deck.IsPlaying || deck.DurationMs <= 0) return;
        // Example: a 200000 ms song at 184000 ms leaves 16000, which starts preparation, and once
        // prepared with 6000 ms or less left it crossfades.
        long left = deck.DurationMs - deck.ReadPositionMs;
        if (!_nextReady && left <= CrossfadeMs + PreloadMarginMs) _ = PrepareNextAsync();
        else if (_nextReady && left <= CrossfadeMs) Crossfade(CrossfadeMs);
    }

    private async Task PrepareNextAsync()
    {
        if (_preparing) return;
        _preparing = true;
        // The current token is captured without bumping it, so a later Stop or StartAsync
        // invalidates this preload.
        int token = _token;
        try
        {
            var song = await LoadNextAsync(Other, token, randomStart: false);
            if (song is not null && token == _token) { _nextSong = song; _nextReady = true; }
        }
        finally { _preparing = false; }
    }

    private void Crossfade(int ms)
    {
        // Does nothing unless a preloaded song is ready.
        if (!_nextReady || _nextSong is not { } song) return;
        _nextReady = false;
        var old = Current;
        // The index is swapped before PlayCurrent, which always plays the deck at _current.
        _current = 1 - _current;
        PlayCurrent(song, ms);
        old.FadeTo(0, ms, pauseWhenDone: true);
    }

    /// <summary>
    /// Fallback for a current deck ending before its crossfade, while Ended events from faded-out
    /// decks are ignored. The handler waits for any preparation, rechecks state, prepares if needed
    /// and stops when nothing can be loaded.
    /// </summary>
    private async void OnDeckEnded(Deck deck)
    {
        if (!_playing || deck != Current) return;
        if (_nextReady) { Crossfade(FadeInMs); return; }
        while (_preparing) await Task.Delay(50);
        if (!_playing || deck != Current) return;
        if (!_nextReady) await PrepareNextAsync();
        if (_nextReady) Crossfade(FadeInMs);
        else if (_playing) Stop();
    }

    /// <summary>
    /// Each deck gets the current volume and an Ended handler that runs on the UI thread.
    /// </summary>
    private void Hook(AudioEngine engine)
    {
        foreach (var deck in engine.BackgroundDecks)
        {
            deck.Volume = Volume / 100f;
            deck.Ended += (_, _) => _ui.BeginInvoke(() => OnDeckEnded(deck));
        }
    }
}
