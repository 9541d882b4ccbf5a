using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ZALNEVIK.App.Stage;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Mixing;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Services;

/// <summary>
/// The heart of the app: owns the playback state, the queue cursor, pitch/tempo, the audio engine
/// and automatic crossfading. The UI binds to its properties; all audio work happens off the UI
/// thread and only the final swap is dispatched back to it.
/// </summary>
public sealed partial class PlayerService : ObservableObject, IDisposable
{
    public PlayerService(System.Windows.Threading.Dispatcher ui, AudioEngine engine, SongRepository songs,
        SongMetaRepository meta, Func<AppSettings> settings)
    {
        _ui = ui;
        _engine = engine;
        _songs = songs;
        _meta = meta;
        _settings = settings;
        // The lambda reads _engine and Deck at every call, so the clock follows engine
        // replacements and deck flips.
        Clock = new FrameClock(() => _engine.AudibleMs(Deck), engine.IsOffline);
        Clock.Tick += OnTick;
        Cdg = new CdgSurface(Clock);
        Video = new KaraokeVideo(this);
        Hook(engine);
    }

    /// <summary>How long before its first line the incoming song takes over the stage during a mix.</summary>
    private const long StageLeadMs = 5000L;

    /// <summary>How long before a crossfade is due the next song gets loaded.</summary>
    private const long PreloadMarginMs = 10000L;

    /// <summary>Headroom added to a counted-in start, so the frame it is scheduled for is still ahead of the output.</summary>
    private const int CountInLeadMs = 150;

    private const long MaxSyncOffsetMs = 5000L;

    private readonly System.Windows.Threading.Dispatcher _ui;
    private readonly SongRepository _songs;
    private readonly SongMetaRepository _meta;
    private readonly Func<AppSettings> _settings;
    private AudioEngine _engine;

    private IReadOnlyList<PitchRow>? _rows;
    private PitchRow? _currentRow;
    private int _loadToken;
    private int _active;
    private Prepared? _next;
    private bool _preparing;
    private bool _prepareFailed;
    private bool _mixing;
    private bool _fadingOut;
    private long _endMs;
    private IReadOnlyList<(long, string)>? _tagChords;
    private bool _looped;
    private bool _loadingCue;
    private IReadOnlyList<SongListItem> _context = Array.Empty<SongListItem>();
    private int _contextIndex = -1;
    private bool _autoAdvance = true;
    private string _chordDetail = "Simple";

    [ObservableProperty] private SongListItem? _current;
    [ObservableProperty] private IReadOnlyList<LyricLineData> _lines = Array.Empty<LyricLineData>();
    [ObservableProperty] private LyricsSource _lyricsSource;
    [ObservableProperty] private IReadOnlyList<ChordEvent> _chords = Array.Empty<ChordEvent>();
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _isIdle = true;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private long _durationMs;
    [ObservableProperty] private int _pitch;
    [ObservableProperty] private int _tempo;
    [ObservableProperty] private int _gainDb;
    [ObservableProperty] private bool _guideVoiceOn = true;
    [ObservableProperty] private string _stageMessage = "";
    [ObservableProperty] private string? _songWarning;
    [ObservableProperty] private string? _songRange;
    [ObservableProperty] private byte[]? _cdgData;
    [ObservableProperty] private long _syncOffsetMs;
    [ObservableProperty] private long _playStartMs;
    [ObservableProperty] private ImageSource? _backgroundImage;
    [ObservableProperty] private bool _isMixing;
    [ObservableProperty] private bool _isPresentation;
    [ObservableProperty] private bool _isCued;

    /// <summary>Drives the lyrics. Its time source is the output hardware, not a timer — see <see cref="FrameClock"/>.</summary>
    public FrameClock Clock { get; }

    /// <summary>
    /// A second player on an offline engine, for the recorder — same library and settings,
    /// with a sample clock for the picture.
    /// </summary>
    public PlayerService CreateOffline() => new(_ui, AudioEngine.CreateOffline(48000), _songs, _meta, _settings);

    /// <summary>A song is being opened; it may be silent for a moment.</summary>
    public bool IsBusy => IsLoading || _preparing;

    /// <summary>Draws the song's CD+G graphics, when it has any.</summary>
    public CdgSurface Cdg { get; }

    /// <summary>Plays the song's video, when it has one.</summary>
    public KaraokeVideo Video { get; }

    /// <summary>The engine — exposed so the level window can bind to its meter.</summary>
    public AudioEngine Engine => _engine;
    /// <summary>
    /// _active is only ever 0 or 1; the two decks swap roles at each crossfade.
    /// </summary>
    private Deck Deck => _engine.Decks[_active];
    private Deck Other => _engine.Decks[1 - _active];

    /// <summary>The deck playing, when it is a MIDI file — what the panels follow. Null otherwise.</summary>
    public Deck? MidiDeck => Current is { IsMidi: true } ? Deck : null;

    /// <summary>Keeps the click in step with the clock the song follows; set by the window.</summary>
    public MetronomeService? Metronome { get; set; }

    /// <summary>A Presentation has gone through every song picked for it.</summary>
    public event Action? PresentationEnded;

    /// <summary>Whether the running Presentation has come back to its first song.</summary>
    public bool Looped => _looped;

    /// <summary>Where the current song sits in the queue being played.</summary>
    public int ContextIndex => _contextIndex;

    /// <summary>
    /// A presentation goes on until it loops or reaches the last song.
    /// </summary>
    private bool PresentationGoesOn => !_looped && _contextIndex < _context.Count - 1;

    /// <summary>An error worth telling the user about (not a playback hiccup — those are logged).</summary>
    public event Action<string>? Error;

    /// <summary>The current song has played out — fires once per song, when it ends or is crossfaded away.</summary>
    public event Action? SongEnded;

    /// <summary>The audible song changed — what to count a play toward and refresh the display by.</summary>
    public event Action<SongListItem, PitchRow?>? SongStarted;

    /// <summary>The queue being played and where it stands changed — so what the queue shows can follow.</summary>
    public event Action<IReadOnlyList<SongListItem>, int>? ContextIndexChanged;

    /// <summary>The audio output is new — the level window's meter must point at it.</summary>
    public event Action? EngineReplaced;

    /// <summary>A driver reset request surfaced on the audio thread.</summary>
    public event Action? EngineResetRequested;

    public long PositionMs => Clock.PositionMs;

    /// <summary>
    /// The position of what the output hardware is actually playing — see <see cref="AudioEngine.AudibleMs"/>.
    /// Where a head start has to be agreed rather than merely reported.
    /// </summary>
    public long AudibleMs => _engine.AudibleMs(Deck);

    /// <summary>Whether the current context has more songs to go to (for the Next button).</summary>
    public bool HasNext => _context.Count > 1;
    /// <summary>
    /// One song is a context, but Next needs at least two.
    /// </summary>
    public bool HasContext => _context.Count > 0;

    /// <param name="context">The list the song was played from.</param>
    /// <param name="index">Position of the song within <paramref name="context"/>.</param>
    /// <param name="rows">The context, as the songs' pitch rows — when the songs can sing more than one pitch.</param>
    /// <param name="autoAdvance">Whether to follow into the next song automatically.</param>
    /// <param name="presentation">Plays the songs through once, trimmed to their sound, and reports when it is over.</param>
    /// <param name="startMs">Where the song starts playing from, instead of its usual start.</param>
    /// <param name="cue">Loads the song but leaves it paused, to start when asked.</param>
    public Task PlayAsync(IReadOnlyList<SongListItem> context, int index,
        IReadOnlyList<PitchRow>? rows = null, bool autoAdvance = true, bool presentation = false,
        long? startMs = null, bool cue = false)
    {
        // An index outside the list changes nothing.
        if (index < 0 || index >= context.Count) return Task.CompletedTask;
        IsPresentation = presentation;
        // A new run has not come round to its first song yet.
        _looped = false;
        _context = context;
        _rows = rows;
        _autoAdvance = autoAdvance;
        _contextIndex = index;
        OnPropertyChanged(nameof(HasNext));
        return LoadAndPlayAsync(context[index], startMs, cue);
    }

    /// <summary>Whether a cue can be taken — nothing is on, a song is waiting, or one is being loaded to wait.</summary>
    public bool CanCue => IsLoading ? _loadingCue : Current is null || IsCued;

    public void TogglePlayPause()
    {
        FinishMix();                      // pausing/resuming the outgoing deck mid-fade stalls the mix
        // Nothing is loaded, e.g. after a failed load: the queue is started again from where it
        // stands, -1 becoming 0.
        if (!Deck.IsLoaded)
        {
            if (_context.Count > 0) _ = PlayAsync(_context, Math.Max(0, _contextIndex), _rows, _autoAdvance, IsPresentation);
            return;
        }
        if (IsCued)                       // the song is loaded and holding — this is "go"
        {
            IsCued = false;
            Deck.Play(CountInStart());
            IsPlaying = true;
            IsIdle = false;
            if (Current is { } started)
            {
                _meta.RegisterPlay(started.ContentKey);
                SongStarted?.Invoke(started, _currentRow);
            }
            return;
        }
        if (Deck.IsPlaying) Deck.Pause(); else Deck.Play();
        IsPlaying = Deck.IsPlaying;
        if (IsPlaying) IsIdle = false;    // resuming — the song stays on screen
    }

    /// <summary>Stop: the song goes, and the hold goes with it.</summary>
    public void Stop()
    {
        FinishMix();
        _fadingOut = false;
        Deck.Pause();
        Deck.SetEnvelopeGain(1f);
        PlayStartMs = 0;
        IsPlaying = false;
        IsIdle = true;
        IsPresentation = false;
        ResetRunGuide();
        if (!IsCued) SongEnded?.Invoke();   // a held song was never counted — it played hardly at all
        Unload();
    }

    /// <summary>Empties the player, so it is as it was when nothing had been played.</summary>
    private void Unload()
    {
        _next = null;
        // A song prepared on the idle deck is silenced with the rest.
        Other.Pause();
        Deck.Close();
        _context = Array.Empty<SongListItem>();
        _rows = null;
        _contextIndex = -1;
        _currentRow = null;
        _runMix = null;
        _endMs = 0;
        OnPropertyChanged(nameof(HasNext));
        Metronome?.Follow(null);
        IsCued = false;
        Current = null;
        Pitch = 0;
        Tempo = 0;
        GainDb = 0;
        LoadedGainDb = 0;
        GuideVoiceOn = true;
        DurationMs = 0;
        Lines = Array.Empty<LyricLineData>();
        LyricsSource = LyricsSource.None;
        Chords = Array.Empty<ZALNEVIK.Core.Midi.ChordEvent>();
        SongWarning = null;
        SongRange = null;
        Cdg.Load(null);
        CdgData = null;
        SyncOffsetMs = 0;
        BackgroundImage = null;
        StageMessage = "";
    }

    public void Seek(long ms)
    {
        FinishMix();
        // Negative positions go to the start.
        Deck.Seek(Math.Max(0, ms));
        PlayStartMs = 0;          // the lead-in belongs to the beginning, not to a jump
    }

    public Task NextAsync()
    {
        FinishMix();
        return Step(1);
    }

    public Task PreviousAsync()
    {
        FinishMix();
        if (PositionMs > 3000 && Deck.IsLoaded)   // restart the current song, like a real previous button
        {
            Deck.Seek(0);
            PlayStartMs = 0;
            ResetRunGuide();
            return Task.CompletedTask;
        }
        return Step(-1);
    }

    public void SetPitch(int semitones)
    {
        FinishMix();
        semitones = _settings().ClampPitch(semitones);
        Pitch = semitones;
        Deck.PitchSemitones = semitones;
        // A transposition is saved for the row when the song came from one, else for the song.
        if (_currentRow is { } row) row.Rows.SetPitch(row.Id, semitones);
        else if (Current is { } song) _meta.SetPitch(song.ContentKey, semitones);
    }

    /// <summary>
    /// Transposes one pitch row of a songbook. Saves it for the row, and applies it to the
    /// running song or the prepared one when that row is theirs.
    /// </summary>
    public void SetRowPitch(PitchRow row, int semitones)
    {
        semitones = _settings().ClampPitch(semitones);
        row.Rows.SetPitch(row.Id, semitones);
        if (_currentRow == row)
        {
            Pitch = semitones;
            Deck.PitchSemitones = semitones;
        }
        else if (_next is { } incoming && incoming.Row == row)
        {
            Other.PitchSemitones = semitones;
            // The prepared record is immutable, so it is replaced to carry the new pitch.
            _next = incoming with { Pitch = semitones };
        }
    }

    /// <summary>The song's saved transposition, within the allowed range.</summary>
    public int SongPitch(SongListItem song) => _settings().ClampPitch(_meta.Get(song.ContentKey).Pitch);

    /// <summary>Transposes a whole song; applies at once when it is playing or prepared without a pitch row.</summary>
    public void SetSongPitch(SongListItem song, int semitones)
    {
        semitones = _settings().ClampPitch(semitones);
        _meta.SetPitch(song.ContentKey, semitones);
        if (_currentRow is null && Current?.ContentKey == song.ContentKey)
        {
            Pitch = semitones;
            Deck.PitchSemitones = semitones;
            return;
        }
        if (_next is { } next && next.Row is null && next.Song.ContentKey == song.ContentKey)
        {
            Other.PitchSemitones = semitones;
            _next = next with { Pitch = semitones };
        }
    }

    public void SetTempo(int percent)
    {
        if (Current is not { } song) return;
        Tempo = SongAdjust.ClampTempo(percent);
        Deck.Tempo = SongAdjust.TempoRatio(Tempo);
        _meta.SetTempo(song.ContentKey, Tempo);
    }

    /// <summary>The level the current song was loaded at — the level the preset works from.</summary>
    public int LoadedGainDb { get; private set; }

    public void SetGain(int db)
    {
        if (Current is not { } song) return;
        GainDb = SongAdjust.ClampGain(db);
        Deck.Gain = SongAdjust.GainLinear(GainDb);
        _meta.SetGain(song.ContentKey, GainDb);
    }

    /// <summary>
    /// The song's mix — where each channel sits and who sings the melody. Takes effect now,
    /// saved for the next time the song comes up. It doesn't wait for a reload: a karaoke
    /// MIDI has hundreds of notes behind it, and a second of silence mid-song is no way to
    /// listen to a mix being made.
    /// </summary>
    public void SetMidiMix(MidiSongSettings mix)
    {
        if (Current is not { } song) return;
        Deck.SetMidiMix(mix);
        GuideVoiceOn = mix.GuideOn;
        if (_runMix is not null)
        {
            // An edit is put against what is playing, not where it would start next.
            _runMix = mix.Clone();
            // What is saved takes its guide setting from the song's saved mix, so the run's guide
            // state stays with the run.
            mix = mix.WithGuideOf(_meta.Get(song.ContentKey).MidiSettings);
        }
        _meta.SetMidi(song.ContentKey, mix);
        MidiMixChanged?.Invoke();
    }

    /// <summary>The mix was edited by hand — a preset left behind should stop claiming it.</summary>
    public event Action? MidiMixEdited;

    /// <summary>The mix changed on its own — a channel found inaudible is switched off at once.</summary>
    public event Action? MidiMixChanged;

    /// <summary>Switches the guide voice on or off, as one channel of the song's mix.</summary>
    public bool SetGuideVoice(bool on) => SetMidiChannel(MidiSongSettings.GuideChannel, on);

    /// <summary>Turns the guide voice off or on — what tapping its label does.</summary>
    public bool ToggleGuideVoice() => SetGuideVoice(!GuideVoiceOn);

    /// <summary>Switches one MIDI channel's sound off or on — what tapping its label does.</summary>
    public bool ToggleMidiChannel(int channel) =>
        Current is { IsMidi: true } && SetMidiChannel(channel, !MidiMix.IsAudible(channel));

    private bool SetMidiChannel(int channel, bool on)
    {
        if (Current is not { IsMidi: true }) return false;
        // MidiMix hands back a copy of the run mix, which is changed and then applied as a whole.
        var mix = MidiMix;
        mix.SetAudible(channel, on);
        SetMidiMix(mix);
        MidiMixEdited?.Invoke();
        return true;
    }

    /// <summary>
    /// Runs from the start: a guide the singer switched on during a run that keeps it off
    /// goes back off, so it does not leak into where someone else starts.
    /// </summary>
    private void ResetRunGuide()
    {
        // Only a run that keeps the guide off and has it switched on is changed.
        if (_runMix is { GuideOn: true }) SetGuideVoice(false);
    }

    /// <summary>Reads the song's lyrics again.</summary>
    public async void ReloadLyrics()
    {
        if (Current is not { } song) return;
        // Read on the UI thread before the background load.
        var codePage = _meta.Get(song.ContentKey).MidiSettings.CodePage ?? _settings().MidiCodePage;
        var duration = DurationMs;
        try
        {
            var result = await Task.Run(() => LyricsLoader.Load(song, duration, codePage));
            if (Current?.Id != song.Id) return;        // changed song while we were reading
            Lines = StageLayout.GroupIntoLines(result.Items);
            LyricsSource = result.Source;
            // The warning is worked out again only when one is already showing.
            if (SongWarning is not null)
                SongWarning = LyricsCheck.Warning(result.Items, duration, result.Source);
        }
        catch (Exception ex)
        {
            Error?.Invoke(ex.Message);
        }
    }

    /// <summary>The song's chords again — from the MIDI file, or from the chord tags read with the lyrics.</summary>
    public async void ReloadChords()
    {
        var detail = _settings().ChordDetail;
        if (Current is not { } song || detail == _chordDetail) return;
        // Set before the await, so a repeated call with the same detail does no work.
        _chordDetail = detail;
        if (!song.IsMidi)
        {
            Chords = ZALNEVIK.Core.Midi.WrittenChords.FromTag(_tagChords, DurationMs, detail);
            return;
        }
        var meta = _meta.Get(song.ContentKey);
        var lyrics = Lines.SelectMany(l => l.Items).ToList();
        var chords = await Task.Run(() => DetectChords(song, meta, lyrics, detail, out _));
        if (Current?.Id == song.Id) Chords = chords;
    }

    /// <summary>
    /// A MIDI song's chords — those written in the file when it has them, otherwise read from its
    /// notes — and the range of its melody.
    /// </summary>
    private static IReadOnlyList<ZALNEVIK.Core.Midi.ChordEvent> DetectChords(
        SongListItem song, SongMeta meta, IReadOnlyList<ZALNEVIK.Core.Lyrics.SyltLyricItem> lyrics,
        string detail, out int? melodyRange)
    {
        melodyRange = null;
        if (!song.IsMidi) return Array.Empty<ZALNEVIK.Core.Midi.ChordEvent>();
        try
        {
            var file = ZALNEVIK.Core.Midi.MidiFile.Load(song.Path);
            // A melody channel saved for the song wins over one found from the lyrics.
            var melody = meta.MidiSettings.MelodyChannel
                      ?? ZALNEVIK.Core.Midi.MidiChannels.FindMelody(file, lyrics);
            if (melody is { } lead) melodyRange = ZALNEVIK.Core.Midi.MelodyRange.Semitones(file, lead);
            var written = ZALNEVIK.Core.Midi.XfChords.Read(file, detail);
            // Chords written in the file win over chords read from the notes.
            return written.Count > 0 ? written : ZALNEVIK.Core.Midi.MidiChords.Detect(file, melody, detail);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return Array.Empty<ZALNEVIK.Core.Midi.ChordEvent>(); }
    }

    /// <summary>The mix a run plays with when its guide is kept off — what its edits are put against.</summary>
    private MidiSongSettings? _runMix;

    /// <summary>
    /// The song's mix as it stands, for the mixer — what's being heard now, not only what is
    /// saved for the song.
    /// </summary>
    public MidiSongSettings MidiMix
    {
        get
        {
            if (_runMix?.Clone() is { } run) return run;
            return Current is { } song ? _meta.Get(song.ContentKey).MidiSettings : new MidiSongSettings();
        }
    }

    /// <summary>What the MIDI asks of the notes and the instruments — see Deck.ReadMidiChannels.</summary>
    public bool ReadMidiChannels(int[] noteOns, int[] programs, int[] banks, bool[] drums) =>
        Deck.ReadMidiChannels(noteOns, programs, banks, drums);

    public void SetSyncOffset(long ms)
    {
        // Kept within five seconds either way.
        SyncOffsetMs = Math.Clamp(ms, -MaxSyncOffsetMs, MaxSyncOffsetMs);
        if (Current is { } song) _meta.SetSyncOffset(song.ContentKey, SyncOffsetMs);
    }

    /// <summary>
    /// E.g. 75 percent gives a bus volume of 0.75.
    /// </summary>
    public void SetVolume(int percent) => _engine.Bus.Volume = Math.Clamp(percent, 0, 100) / 100f;

    /// <summary>
    /// Fades the current song out and then stops — each song on its own, no crossfade.
    /// </summary>
    public void FadeOut()
    {
        FinishMix();
        if (!Deck.IsPlaying) return;
        Deck.FadeTo(0f, _settings().FadeOutSeconds * 1000, pauseWhenDone: true);
        _fadingOut = true;
    }

    /// <summary>
    /// Crossfades now into the next song of the queue: waits for it to be prepared, preparing
    /// it when needed, then mixes — what the Mix button is for.
    /// </summary>
    public async Task MixNowAsync()
    {
        if (_mixing || !HasNext || !Deck.IsPlaying) return;
        while (_preparing) await Task.Delay(50);
        if (_next is null) await PrepareNextAsync();
        // Checked again, since the song may have stopped while waiting.
        if (_next is not null && Deck.IsPlaying) StartMix();
    }

    /// <summary>Re-reads the playing song from the library, so an edit to its details shows at once.</summary>
    public void RefreshCurrent()
    {
        if (Current is not { } song) return;
        var updated = _songs.Get(song.Id);
        // A song no longer in the library keeps the item shown.
        if (updated is not null) Current = updated;
    }

    /// <summary>
    /// Moves output to a different device: the whole graph is rebuilt and the current song,
    /// position and play state restored. The bus keeps its volume and its analyser, so the
    /// level window's meter stays connected.
    /// </summary>
    public void ReplaceEngine(Func<AudioEngine> create)
    {
        FinishMix();
        _next = null;                                   // prepared for the old format

        var song = Current;
        // Read before the swap: the clock's lambda reads whichever engine _engine holds.
        var position = PositionMs;
        var wasPlaying = Deck.IsPlaying;
        var normalization = Deck.Normalization;         // a switch shouldn't lose the set levelling
        var songEnd = Deck.EndMs;                        // ...or where the song was cut to end

        var previous = _engine;
        if (previous.IsAsio)
            previous.Dispose();               // ASIO is one driver per machine: close it before opening the new one

        var fresh = create();
        _engine = fresh;
        Hook(fresh);
        if (!previous.IsAsio)
            previous.Dispose();
        SetVolume(_settings().VolumePercent);

        if (song is not null)
        {
            try
            {
                // The deck index stays the same, so this loads onto the new engine's deck at the
                // old position, with the run mix when one is set.
                Deck.Load(song.Path, position, MidiMix);
                Deck.PitchSemitones = Pitch;
                Deck.Tempo = SongAdjust.TempoRatio(Tempo);
                Deck.Gain = SongAdjust.GainLinear(GainDb);
                Deck.Normalization = normalization;
                Deck.EndMs = songEnd;
                if (wasPlaying) Deck.Play();
            }
            catch (Exception ex) { Error?.Invoke(ex.Message); }
        }

        // False when the reload failed, so the play state never claims a song the new engine does
        // not have.
        IsPlaying = Deck.IsPlaying;
        EngineReplaced?.Invoke();         // the level meter must read the new bus
    }

    /// <summary>
    /// Loads a song onto a deck off the UI thread, with its pitch, tempo, level and mix, and gathers
    /// everything the stage needs to show it.
    /// </summary>
    private Task<Prepared> LoadOnto(Deck deck, SongListItem song, int index, long? startMs = null)
    {
        var meta = _meta.Get(song.ContentKey);
        // The pitch rows run parallel to the queue; an index past their end gets no row.
        PitchRow? row = _rows is { } rows && index < rows.Count ? rows[index] : null;
        // A transposition saved for the row wins over the song's own; with no row value the song's
        // value is used.
        var pitch = _settings().ClampPitch((row is { } r ? r.Rows.GetPitch(r.Id) : null) ?? meta.Pitch);
        var trim = IsPresentation;                       // a presentation plays each song's sound, not its silences
        // A start given by the caller keeps the whole song; only a normal start is cut at the last
        // note.
        var cut = !trim && startMs is null;
        var end = trim ? meta.SoundEndMs ?? 0 : 0L;
        var settings = _settings();
        var runMix = song.IsMidi && settings.MidiGuideAlwaysOff ? meta.MidiSettings.WithGuide(false) : null;
        // A MIDI song that the running metronome will count in gets no lead-in padding.
        var pad = !trim && startMs is null && settings.LeadInPadding
                  && (!song.IsMidi || settings.MetronomeCountInBars <= 0 || Metronome is not { IsRunning: true });

        return Task.Run(() =>
        {
            // An explicit start wins, then the presentation's sound start, then the first note.
            var start = startMs ?? (trim ? meta.SoundStartMs ?? 0 : FirstNote.StartMs(song, meta, _meta, settings));
            deck.Load(song.Path, start, runMix ?? meta.MidiSettings);
            deck.PitchSemitones = pitch;
            deck.Tempo = SongAdjust.TempoRatio(meta.Tempo);
            deck.Gain = SongAdjust.GainLinear(meta.GainDb);
            deck.Normalization = Normalization.Gain(song, meta, _meta, settings);
            var duration = deck.DurationMs;
            if (cut) deck.EndMs = end = LastNote.EndMs(song, meta, _meta, settings, duration);

            byte[]? cdg = song.Kind == SongKind.Cdg && song.CdgPath is { } cdgPath && File.Exists(cdgPath)
                ? File.ReadAllBytes(cdgPath)
                : null;

            var lyrics = LyricsLoader.Load(song, duration, meta.MidiSettings.CodePage ?? _settings().MidiCodePage);
            // The first lyric time, less the sync offset, is where its line is heard; CD+G songs
            // are never padded.
            if (pad && cdg is null && lyrics.Items.Count > 0)
            {
                var padded = StageLayout.PaddedStartMs(start, lyrics.Items[0].Timestamp - meta.SyncOffsetMs,
                    settings.LeadInThresholdSeconds * 1000L);
                // The deck is sought only when padding moved the start.
                if (padded != start) deck.Seek(start = padded);
            }

            int? melodyRange = null;
            var chords = song.IsMidi
                ? DetectChords(song, meta, lyrics.Items, settings.ChordDetail, out melodyRange)
                : WrittenChords.FromTag(lyrics.Chords, duration, settings.ChordDetail);
            // A presentation, CD+G or video song gets no lyrics warning.
            var warning = (trim || song.Kind is SongKind.Cdg or SongKind.Video)
                ? null
                : LyricsCheck.Warning(lyrics.Items, duration, lyrics.Source);

            return new Prepared(song, index, duration, lyrics, cdg, KfnBackground.Load(song), meta, pitch, row,
                end > 0 && end < duration ? end : duration, runMix, start, chords, settings.ChordDetail, warning,
                melodyRange is { } range ? MelodyRange.Text(range) : null);
        });
    }

    /// <summary>Puts a prepared song on show: the stage, the adjustments and the counters follow it.</summary>
    private void Show(Prepared p, bool cue = false)
    {
        var song = p.Song;
        Current = _songs.Get(song.Id) ?? song;
        _currentRow = p.Row;
        // The row is read again, since it may have been transposed while the song was loading.
        var pitch = p.Row is { } row && row.Rows.GetPitch(row.Id) is { } rowPitch
            ? _settings().ClampPitch(rowPitch)
            : p.Pitch;
        if (pitch != p.Pitch) Deck.PitchSemitones = pitch;   // the row was transposed while the song was loading
        Pitch = pitch;
        Tempo = SongAdjust.ClampTempo(p.Meta.Tempo);
        GainDb = SongAdjust.ClampGain(p.Meta.GainDb);
        LoadedGainDb = GainDb;
        _runMix = p.RunMix;
        GuideVoiceOn = (p.RunMix ?? p.Meta.MidiSettings).GuideOn;
        DurationMs = p.Duration;
        _endMs = p.End;
        Lines = StageLayout.GroupIntoLines(p.Lyrics.Items);
        LyricsSource = p.Lyrics.Source;
        Chords = p.Chords;
        _chordDetail = p.ChordDetail;
        _tagChords = p.Lyrics.Chords;
        SongWarning = p.Warning;
        SongRange = p.Range;
        Cdg.Load(p.Cdg);
        CdgData = p.Cdg;
        SyncOffsetMs = p.Meta.SyncOffsetMs;
        PlayStartMs = p.Start;
        BackgroundImage = p.Background;
        StageMessage = song.Kind == SongKind.Cdg && p.Cdg is null
            ? L.T("File CD+G non trovato")
            : Lines.Count == 0 && p.Cdg is null && song.Kind != SongKind.Video
                ? L.T("Questo brano non contiene testo sincronizzato")
                : "";
        IsCued = cue;
        IsIdle = cue;
        IsPlaying = !cue;
        _fadingOut = false;
        _prepareFailed = false;
        // The metronome never follows a presentation, and follows only a MIDI deck.
        Metronome?.Follow(IsPresentation ? null : MidiDeck, null);
        // The stored length is corrected only when it is more than a second off.
        if (p.Duration > 0 && Math.Abs(p.Duration - song.DurationMs) > 1000)
            _songs.UpdateDuration(song.Id, p.Duration);   // the library's length was off — keep the real one
        // Raised before the cue check, so the queue follows a cued song as well.
        ContextIndexChanged?.Invoke(_context, p.Index);
        // A cued song is counted and reported only when it is started.
        if (cue) return;
        _meta.RegisterPlay(song.ContentKey);
        SongStarted?.Invoke(Current!, p.Row);
    }

    private Task Step(int delta)
    {
        if (_context.Count == 0) return Task.CompletedTask;
        // Only stepping forward past the end counts as looping; stepping back from the first song
        // does not.
        if (_contextIndex + delta >= _context.Count) _looped = true;
        // Wraps both ways; e.g. index 0, delta -1 in 5 songs gives (-1 % 5 + 5) % 5 = 4.
        _contextIndex = ((_contextIndex + delta) % _context.Count + _context.Count) % _context.Count;
        return LoadAndPlayAsync(_context[_contextIndex]);
    }

    private async Task LoadAndPlayAsync(SongListItem song, long? startMs = null, bool cue = false)
    {
        // Each load takes a new token; a load that finishes after a newer one was asked for is
        // dropped.
        var token = ++_loadToken;
        FinishMix();
        _next = null;
        Other.Pause();
        _loadingCue = cue;
        IsLoading = true;
        Deck.Pause();
        try
        {
            var prepared = await LoadOnto(Deck, song, _contextIndex, startMs);
            if (token != _loadToken) return;          // another song was asked for meanwhile
            Show(prepared, cue);
            if (!cue) Deck.Play(CountInStart());
        }
        catch (Exception ex)
        {
            if (token != _loadToken) return;
            IsPlaying = false;
            Error?.Invoke(L.T("Impossibile riprodurre \"{0}\": {1}", new object[] { song.DisplayName, ex.Message }));
        }
        finally
        {
            // Only the newest load clears IsLoading, so an older one failing or finishing cannot
            // end a newer load early.
            if (token == _loadToken) IsLoading = false;
        }
    }

    /// <summary>
    /// The output frame a MIDI song should start at, so the running metronome can count it in;
    /// -1 to start at once.
    /// </summary>
    private long CountInStart()
    {
        var bars = _settings().MetronomeCountInBars;
        // No count-in without bars, during a presentation, with the metronome stopped, or for a
        // song without a beat grid.
        if (bars <= 0 || IsPresentation || Metronome is not { IsRunning: true } metronome
            || MidiDeck?.BeatGrid is not { } grid)
            return -1;
        var from = Deck.ReadPositionMs;
        var beats = grid.CountIn(from, bars);
        if (beats.Count == 0) return -1;
        // The metronome is given the count-in beats before the start frame is worked out.
        metronome.Follow(Deck, beats);
        // The lead is the count-in span in song time, turned into output time by the tempo ratio,
        // plus headroom; e.g. from 10000 with the first beat at 6000 and ratio 1.25 gives 3200 +
        // 150 = 3350 ms.
        var leadMs = (from - beats[0].Ms) / Deck.Tempo + CountInLeadMs;
        // Returns an absolute output frame, not a song position; at 48000 Hz the 3350 ms above
        // lands 160800 frames past what the bus has rendered.
        return _engine.Bus.FramesRendered + (long)(leadMs * _engine.Format.SampleRate / 1000d);
    }

    private void OnTick(long positionMs)
    {
        var settings = _settings();
        if (_mixing)
        {
            // the stage changes over to the incoming song shortly before its first line
            if (_next is { } incoming
                && MixMath.StageSwitchMs(FirstLineMs(incoming), StageLeadMs) is { } switchMs
                && _engine.AudibleMs(Other) >= switchMs)
                SwitchToIncoming();
            return;
        }
        // A manual fade-out never leads into a crossfade.
        if (_fadingOut) return;
        var goesOn = IsPresentation
            ? _context.Count > 0 && PresentationGoesOn
            : settings.MixEnabled && settings.AutoAdvance && _autoAdvance && HasNext;
        if (!goesOn || IsLoading || !Deck.IsPlaying || DurationMs <= 0) return;
        // The cut end, when set, is where the song counts as finished; otherwise its full length.
        var remaining = (_endMs > 0 ? _endMs : DurationMs) - positionMs;
        // The remaining time is in song milliseconds, so the crossfade length is scaled by the
        // tempo ratio; e.g. 8 s at ratio 1.25 covers 10000 ms of song.
        var fadeMs = (long)(settings.CrossfadeSeconds * 1000L * Deck.Tempo);
        // With an 8 s crossfade at ratio 1 the next song is loaded once 18000 ms remain, and the
        // mix starts at 8000.
        if (_next is null && !_prepareFailed && remaining <= fadeMs + PreloadMarginMs)
        {
            _ = PrepareNextAsync();
            // The prepared song arrives asynchronously, so the mix can start no earlier than a
            // later tick.
            return;
        }
        if (_next is not null && remaining <= fadeMs) StartMix();
    }

    /// <summary>Loads the song after the current one onto the idle deck, ready to mix into.</summary>
    private async Task PrepareNextAsync()
    {
        if (_preparing || _next is not null || Other.IsPlaying) return;
        _preparing = true;
        // The token is read but not advanced; a load the user asks for meanwhile makes this
        // preparation be discarded.
        var token = _loadToken;
        // Wraps to the first song after the last; callers only get here with more than one song in
        // the queue, or in a presentation.
        var index = (_contextIndex + 1) % _context.Count;
        try
        {
            var prepared = await LoadOnto(Other, _context[index], index);
            if (token == _loadToken) _next = prepared;
        }
        catch (Exception ex)
        {
            if (token == _loadToken) _prepareFailed = true;
            Error?.Invoke(L.T("Impossibile riprodurre \"{0}\": {1}", new object[] { _context[index].DisplayName, ex.Message }));
        }
        finally
        {
            _preparing = false;
        }
    }

    private void StartMix()
    {
        // FadeTo gets the setting's length unscaled; OnTick scales the same length by tempo only
        // to compare it with the song position.
        var fadeMs = _settings().CrossfadeSeconds * 1000;
        _mixing = IsMixing = true;
        // The incoming deck starts silent, so it never sounds at full level before its fade
        // begins.
        Other.SetEnvelopeGain(0f);
        Other.Play();
        Other.FadeTo(1f, fadeMs, false, true);
        Deck.FadeTo(0f, fadeMs, true, true);
    }

    /// <summary>The incoming song of a mix becomes the current one.</summary>
    private void SwitchToIncoming()
    {
        // Ended, FadeCompleted, the stage tick and FinishMix can all arrive here; the first one
        // clears _mixing and the rest return.
        if (!_mixing || _next is not { } incoming) return;
        _next = null;
        _mixing = IsMixing = false;
        // Fired before the flip and before Show, so the outgoing song is reported ended before the
        // incoming one is reported started.
        SongEnded?.Invoke();
        // From here Deck is the incoming song and Other the outgoing one, still fading.
        _active = 1 - _active;
        // An index at or before the current one means the preparation wrapped round to the start
        // of the queue.
        if (incoming.Index <= _contextIndex) _looped = true;
        _contextIndex = incoming.Index;
        Show(incoming);
    }

    /// <summary>Cuts a running mix short: the incoming song takes over at full level, the outgoing one stops.</summary>
    private void FinishMix()
    {
        if (!_mixing) return;
        // Captured first, because SwitchToIncoming flips which deck Deck refers to.
        var outgoing = Deck;
        SwitchToIncoming();
        outgoing.Pause();
        // Both decks go back to unity envelope gain, so neither starts silent the next time it is
        // loaded.
        outgoing.SetEnvelopeGain(1f);
        Deck.SetEnvelopeGain(1f);
    }

    /// <summary>
    /// No first line for CD+G or for a song without lyrics.
    /// </summary>
    private static long? FirstLineMs(Prepared p) =>
        p.Cdg is not null || p.Lyrics.Items.Count <= 0
            ? null
            : p.Lyrics.Items[0].Timestamp - p.Meta.SyncOffsetMs;

    private void Hook(AudioEngine engine)
    {
        foreach (var deck in engine.Decks)
        {
            deck.UseMidiOutput = true;
            // Deck events are raised off the UI thread and are handled on it; each handler keeps
            // the deck it was hooked to.
            deck.Ended += (_, _) => _ui.BeginInvoke(new Action(() => OnDeckEnded(deck)));
            deck.FadeCompleted += (_, _) => _ui.BeginInvoke(new Action(() => OnDeckFadeCompleted(deck)));
        }
        engine.DeviceStopped += (_, ex) => _ui.BeginInvoke(new Action(() =>
        {
            IsPlaying = false;
            Error?.Invoke(L.T("Il dispositivo audio si è fermato: {0}", new object[] { ex?.Message ?? "" }));
        }));
        engine.DriverResetRequested += () => _ui.BeginInvoke(new Action(() =>
        {
            if (engine == _engine) EngineResetRequested?.Invoke();   // a replaced engine has nothing to reset
        }));
    }

    private void OnDeckEnded(Deck deck)
    {
        // Events from the idle deck, or from an engine already replaced, are ignored.
        if (deck != Deck) return;
        // The outgoing song ran out before the stage switch time, so the incoming one takes over
        // now.
        if (_mixing)
        {
            SwitchToIncoming();
            return;
        }
        // A fade-out stops its deck when done, and that end finishes the song.
        if (_fadingOut)
        {
            Stop();
            return;
        }
        IsPlaying = false;
        IsIdle = true;
        PlayStartMs = 0;
        ResetRunGuide();
        SongEnded?.Invoke();
        if (IsPresentation && !PresentationGoesOn)
        {
            PresentationEnded?.Invoke();
            IsPresentation = false;
            Unload();
            return;
        }
        // A presentation always goes on here; otherwise only with auto-advance allowed both in the
        // settings and for this run, and more than one song.
        if (IsPresentation || _settings().AutoAdvance && _autoAdvance && _context.Count > 1)
        {
            _ = NextAsync();
            return;
        }
        Unload();
    }

    private void OnDeckFadeCompleted(Deck deck)
    {
        if (deck != Deck) return;
        if (_mixing)
        {
            SwitchToIncoming();
            return;
        }
        // A fade that left the deck stopped was a fade-out; a fade whose deck still plays needs
        // nothing.
        if (!Deck.IsPlaying) Stop();
    }

    /// <summary>
    /// The CD+G picture follows the same sync offset as the lyrics.
    /// </summary>
    partial void OnSyncOffsetMsChanged(long value) => Cdg.OffsetMs = value;

    public void Dispose() => _engine.Dispose();

    /// <summary>A song loaded onto a deck, with everything the stage needs to show it.</summary>
    private sealed record Prepared(
        SongListItem Song,
        int Index,
        long Duration,
        ParsedLyricsResult Lyrics,
        byte[]? Cdg,
        ImageSource? Background,
        SongMeta Meta,
        int Pitch,
        PitchRow? Row,
        long End,
        MidiSongSettings? RunMix,
        long Start,
        IReadOnlyList<ChordEvent> Chords,
        string ChordDetail,
        string? Warning,
        string? Range);
}
