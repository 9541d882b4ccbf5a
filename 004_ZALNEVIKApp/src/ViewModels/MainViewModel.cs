using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Mixing;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly IDialogs _dialogs;
    private readonly Action _saveSettings;

    /// <summary>The second playlist panel's visibility, show/hide like the others.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SecondPlaylistShown))]
    private bool _showSecondPlaylist;
    partial void OnShowSecondPlaylistChanged(bool value)
    {
        Settings.SecondPlaylistVisible = value;
        _saveSettings();
    }
    public bool SecondPlaylistShown => ShowSecondPlaylist && Settings.Modules.SecondPlaylist;
    [RelayCommand] private void ToggleSecondPlaylist() => ShowSecondPlaylist = !ShowSecondPlaylist;

    private readonly PresentationsViewModel _presentations;
    private readonly QuizViewModel _quiz;
    private bool _quizWasOn;

    private readonly BackgroundMusic _background;

    public MainViewModel(PlayerService player, LibraryViewModel library, PlaylistsViewModel playlists, PlaylistsViewModel playlists2, QueueViewModel queue, StatsViewModel stats, AppSettings settings, IDialogs dialogs, Action saveSettings)
    {
        Player = player;
        Library = library;
        Playlists = playlists;
        Playlists2 = playlists2;
        Queue = queue;
        Stats = stats;
        Recording = new RecordingViewModel(player, settings, dialogs, saveSettings);
        Recording.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Recording.IsRecording)) OnPropertyChanged(nameof(IsRecordingAny)); };
        Settings = settings;
        Modules = new ModulesViewModel(settings);
        TopBar = new TopBarViewModel(settings, Modules, saveSettings);
        MidiStrip = new MidiStripViewModel(player, settings);
        _dialogs = dialogs;
        _saveSettings = saveSettings;
        // Writing the backing field, not Volume, skips OnVolumeChanged. Startup then doesn't save
        // the settings, and the player still gets the level just below.
        _volume = settings.VolumePercent;
        // Until a song loads, reset returns to the saved startup level.
        _volumeAtLoad = _volume;
        player.SetVolume(_volume);
        // Backing field for the same reason: no save while the settings are only being read.
        _showSecondPlaylist = settings.SecondPlaylistVisible;
        // Each panel knows the other one. Set both ways before any playlist event can fire.
        playlists.Other = playlists2;
        playlists2.Other = playlists;
        // Only the second panel's selection is remembered. The first panel isn't watched here.
        playlists2.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PlaylistsViewModel.SelectedPlaylist)) { settings.SecondPlaylistId = playlists2.SelectedPlaylist?.Id; saveSettings(); } };
        // Fire-and-forget; failures are expected to come through player.Error, wired below.
        library.PlayRequested += (list, index) => _ = player.PlayAsync(list, index);
        library.CueRequested = (list, index) =>
        {
            // Returns false so the library knows the cue was refused. Cueing needs the player's
            // support, adjustments allowed (no background music, no quiz), and no presentation of
            // either kind.
            if (!player.CanCue || !CanAdjust || PresentationMode || player.IsPresentation) return false;
            _ = player.PlayAsync(list, index, cue: true);
            return true;
        };
        player.ContextIndexChanged += library.FollowPlaying;
        queue.PlaylistsChanged += () => { playlists.Refresh(); playlists2.Refresh(); };
        // An edited song can appear in both playlists and in the loaded track, so all three
        // reload.
        library.SongChanged += _ => { playlists.ReloadItems(); playlists2.ReloadItems(); player.RefreshCurrent(); };
        player.Error += dialogs.Error;
        player.PropertyChanged += OnPlayerChanged;
        // An empty name asks WPF to re-read every binding, so all translated texts refresh after a
        // language switch.
        L.Changed += () => OnPropertyChanged(string.Empty);
    }

    public PlayerService Player { get; }
    public LibraryViewModel Library { get; }
    public PlaylistsViewModel Playlists { get; }
    public PlaylistsViewModel Playlists2 { get; }
    /// <summary>Re-evaluated after a change to the modules.</summary>
    public void ModulesApplied()
    {
        Modules.Refresh();
        OnPropertyChanged(nameof(SecondPlaylistShown));
    }
    public QueueViewModel Queue { get; }
    public StatsViewModel Stats { get; }
    public required PresentationsViewModel Presentations
    {
        get => _presentations;
        init
        {
            _presentations = value;
            // Init accessors run after the constructor, so Player, Settings, _dialogs and
            // _saveSettings are already set here. Recording.Folder is read lazily through the
            // lambda, so folder changes made later are seen.
            PresentationVideo = new PresentationVideoViewModel(
                Player, value.Runner, Settings, _dialogs, _saveSettings, this, () => Recording.Folder,
                new PresentationExporter(Player, this), value.PrepareRun);
            PresentationVideo.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PresentationVideo.IsRecording)) OnPropertyChanged(nameof(IsRecordingAny)); };
        }
    }
    public PresentationVideoViewModel PresentationVideo { get; private init; }
    /// <summary>The quiz session.</summary>
    public required QuizViewModel Quiz
    {
        get => _quiz;
        init
        {
            _quiz = value;
            // Everywhere that hides the transport steps aside for the quiz. Only on a change of state.
            value.Game.PropertyChanged += (_, e) =>
            {
                // A null or empty property name means "everything changed", so it is treated like
                // a change to IsOn. Comparing with _quizWasOn makes those blanket notifications do
                // nothing unless the overlay really turned on or off.
                if ((e.PropertyName is null or "" or nameof(value.Game.IsOn)) && value.Game.IsOn != _quizWasOn) OnQuizOnChanged();
            };
        }
    }
    /// <summary>The quiz overlay is up.</summary>
    public bool QuizOn => Quiz.Game.IsOn;
    /// <summary>The transport buttons that can be pressed now – none during the quiz.</summary>
    public bool CanTransport => !QuizOn;
    private void OnQuizOnChanged()
    {
        // Updated before notifying, so a notification that comes back during this method compares
        // against the new state.
        _quizWasOn = QuizOn;
        OnPropertyChanged(nameof(QuizOn));
        OnPropertyChanged(nameof(CanTransport));
        // The per-song adjustments are unavailable during the quiz too.
        OnBackgroundPlayingChanged();
        // These commands check CanTransport, which WPF doesn't re-query by itself.
        foreach (var c in new IRelayCommand[] { PlayPauseCommand, StopCommand, NextCommand, PreviousCommand }) c.NotifyCanExecuteChanged();
    }
    public PresentationRunner Presentation => Presentations.Runner;
    public RecordingViewModel Recording { get; }

    public required BackgroundMusic Background
    {
        get => _background;
        init
        {
            _background = value;
            // The "playing in the background" / "not available with background music" texts track whether anything is playing.
            value.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(BackgroundMusic.NowPlaying)) OnBackgroundPlayingChanged(); };
        }
    }

    /// <summary>Background music is playing.</summary>
    public bool BackgroundPlaying => Background.NowPlaying is not null;
    /// <summary>The per-song adjustments – not while background music is playing or the quiz is up.</summary>
    public bool CanAdjust => !BackgroundPlaying && !QuizOn;
    /// <summary>The volume – not while background music is playing.</summary>
    public bool CanVolume => !BackgroundPlaying;
    private void OnBackgroundPlayingChanged()
    {
        // Every text that hides the song's value while background music plays has to be listed
        // here, or it keeps showing a stale value.
        foreach (var p in new[] { nameof(Background.NowPlaying), nameof(SongWarning), nameof(SongRange), nameof(BackgroundPlaying), nameof(CanAdjust), nameof(CanVolume), nameof(PitchText), nameof(TempoText), nameof(GainText), nameof(SyncOffsetText), nameof(HasSyncedText), nameof(ShowMidiTools), nameof(ShowChordsButton) })
            OnPropertyChanged(p);
        // Every command gated by CanAdjust or CanVolume must be listed here, or its button stays
        // enabled or disabled after the state changes.
        foreach (var c in new IRelayCommand[] { FontBiggerCommand, FontSmallerCommand, FontScaleResetCommand, ToggleGuideVoiceCommand, ToggleMetronomeCommand, VolumeResetCommand, PitchUpCommand, PitchDownCommand, PitchResetCommand, TempoUpCommand, TempoDownCommand, TempoResetCommand, GainUpCommand, GainDownCommand, GainResetCommand, GainRestoreCommand, FadeOutCommand, MixNowCommand, SyncEarlierCommand, SyncLaterCommand, SyncOffsetResetCommand })
            c.NotifyCanExecuteChanged();
    }

    /// <summary>The MIDI tools – for a MIDI song, not while background music is playing.</summary>
    public bool ShowMidiTools => (Player.Current?.IsMidi ?? false) && !BackgroundPlaying;
    /// <summary>The chords button – for a MIDI song or a song with chords; not while the background music is playing.</summary>
    public bool ShowChordsButton => (ShowMidiTools || Player.Chords.Count > 0) && !BackgroundPlaying;

    /// <summary>A recording or a presentation video is being recorded.</summary>
    public bool IsRecordingAny => Recording.IsRecording || PresentationVideo.IsRecording;

    /// <summary>The voice effects.</summary>
    public VoiceFxService VoiceFx { get; init; }
    /// <summary>The master-bus effects.</summary>
    public MasterFxService MasterFx { get; init; }
    /// <summary>The metronome.</summary>
    public MetronomeService Metronome { get; init; }
    public AppSettings Settings { get; }
    public ModulesViewModel Modules { get; }
    public TopBarViewModel TopBar { get; }

    public int FontScale
    {
        get => Settings.FontScale;
        set
        {
            // Limited to 1–9. Asking for 10 stores 9, and if that is already the value nothing is
            // notified or saved.
            value = Math.Clamp(value, 1, 9);
            if (value == Settings.FontScale) return;
            Settings.FontScale = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(FontScaleText));
            _saveSettings();
        }
    }

    /// <summary>The number shown – the live scale when lyrics are shown only on this computer.</summary>
    public string FontScaleText => $"{(LiveOnPc ? Settings.LiveFontScale : Settings.FontScale)}X";

    /// <summary>The two scales' names in the Tools panel.</summary>
    public string FontScaleTitle => LiveOnPc ? L.T("TESTO LIVE") : L.T("TESTO");

    public string LiveLyrics => Settings.LiveLyrics;
    /// <summary>Only on this computer – has its own scale.</summary>
    public bool LiveOnPc => LiveLyricsModes.AppliesTo(Settings.LiveLyrics, true);

    public int LiveFontScale
    {
        get => Settings.LiveFontScale;
        set
        {
            // Same 1–9 limit as FontScale. The live scale is stored separately.
            value = Math.Clamp(value, 1, 9);
            if (value == Settings.LiveFontScale) return;
            Settings.LiveFontScale = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(FontScaleText));
            _saveSettings();
        }
    }

    /// <summary>A change from a shortcut or Tools — which scale follows the lyrics.</summary>
    public void ChangeFontScale(int delta, bool live)
    {
        // Goes through the setters, so clamping and saving apply. Delta -1 from 1 stays 1.
        if (live) LiveFontScale += delta; else FontScale += delta;
    }
    public string HighlightColor => Settings.HighlightColor;
    public string BackgroundColor => Settings.BackgroundColor;
    public string TextColor => Settings.TextColor;
    public string CurrentLineColor => Settings.CurrentLineColor;
    public string SungLineColor => Settings.SungLineColor;
    public string TitleColor => Settings.TitleColor;
    public string ArtistColor => Settings.ArtistColor;
    public string LeadInColor => Settings.LeadInColor;
    public string ChordColor => Settings.ChordColor;
    public IReadOnlyList<string> VoiceColors => Settings.VoiceColors;
    public int LeadInThresholdSeconds => Settings.LeadInThresholdSeconds;

    /// <summary>The lead-in message on the lyrics screen – the configured text or the default one; null when the seconds are not shown.</summary>
    public string? LeadInLabel => Settings.LeadInShowSeconds ? Settings.LeadInText ?? L.T("INIZIA A CANTARE TRA") : null;
    public bool SmoothWipe => Settings.SmoothWipe;
    /// <summary>The text fade settings.</summary>
    public DissolveOptions Dissolve => Settings.Dissolve;
    public bool HighlightCurrentLine => Settings.HighlightCurrentLine;
    public bool LargeLyricsFont => Settings.LargeLyricsFont;
    public bool ScrollingLyrics => Settings.ScrollingLyrics;
    public int LyricsLines => Settings.LyricsLines;
    public System.Windows.Media.FontFamily LyricsFont => new(Settings.LyricsFont);
    public string LyricsCase => Settings.LyricsCase;
    public bool ShowSongInfo => Settings.ShowSongInfo;
    public int SongInfoSeconds => Settings.SongInfoSeconds;
    public bool KfnBackground => Settings.KfnBackground;
    public bool SongProgressBar => Settings.SongProgressBar;

    /// <summary>The chord display mode — "Off" hides the chords.</summary>
    public string ChordsMode => Settings.Chords;
    public bool ChordsOn => Settings.Chords != "Off";
    public string ChordNotation => ChordNotations.Resolve(Settings.ChordNotation, L.Current);
    public ChordFrame ChordFrame
    {
        get => Settings.ChordFrame;
        set
        {
            // Normalized before comparing, so two frames that differ only before normalization
            // don't raise a change.
            value = value.Normalize();
            if (value == Settings.ChordFrame) return;
            Settings.ChordFrame = value;
            OnPropertyChanged();
        }
    }
    /// <summary>Saves the chord frame — never on a plain ChordFrame change, which comes often while it is being dragged.</summary>
    public void SaveChordFrame() => _saveSettings();

    [RelayCommand] private void ToggleChords()
    {
        // The active mode is remembered so the toggle brings back the same mode, not a default.
        if (ChordsOn) { Settings.ChordsLastMode = Settings.Chords; Settings.Chords = "Off"; }
        else Settings.Chords = Settings.ChordsLastMode;
        OnPropertyChanged(nameof(ChordsMode));
        OnPropertyChanged(nameof(ChordsOn));
        _saveSettings();
    }

    public string ChordsCaption => WithShortcut(L.T("ACCORDI"), nameof(Shortcuts.Chords));

    /// <summary>Enlarge or reduce the font — the live scale when lyrics are shown only on this computer.</summary>
    [RelayCommand(CanExecute = nameof(CanAdjust))]
    private void FontBigger() => ChangeFontScale(1, LiveOnPc);
    [RelayCommand(CanExecute = nameof(CanAdjust))]
    private void FontSmaller() => ChangeFontScale(-1, LiveOnPc);
    [RelayCommand(CanExecute = nameof(CanAdjust))]
    private void FontScaleReset()
    {
        // The two scales have different defaults: live 2, normal 3.
        if (LiveOnPc) LiveFontScale = 2;
        else FontScale = 3;
    }

    /// <summary>The guide-voice toggle.</summary>
    [RelayCommand(CanExecute = nameof(CanAdjust))]
    private void ToggleGuideVoice() => Player.ToggleGuideVoice();

    /// <summary>A channel's button — ignored while the background music is playing too.</summary>
    public bool ToggleMidiChannel(int channel) => ShowMidiTools && CanAdjust && Player.ToggleMidiChannel(channel);

    /// <summary>The song's MIDI channels strip.</summary>
    public MidiStripViewModel MidiStrip { get; }

    [RelayCommand(CanExecute = nameof(CanAdjust))]
    private void ToggleMetronome()
    {
        // A local copy so the null check and the uses below read the same instance. Metronome is
        // an optional init property.
        var metronome = Metronome;
        if (metronome == null) return;
        // A problem on switching it on is shown in a window.
        metronome.IsOn = !metronome.IsOn;
        // Only when switching on. Problem takes priority over Warning, and at most one window
        // appears.
        if (metronome.IsOn && (metronome.Problem ?? metronome.Warning) is { } message) _dialogs.Error(message);
    }

    public string GuideVoiceCaption => WithShortcut(L.T("GUIDA"), nameof(Shortcuts.GuideVoice));
    public string MidiPanicCaption => WithShortcut(L.T("PANICO"), nameof(Shortcuts.MidiPanic));
    /// <summary>The caption names its hotkey too, when one is set.</summary>
    private string WithShortcut(string caption, string action)
        => Settings.Shortcuts.TryGetValue(action, out var keys) && keys.Length > 0 ? $"{caption} ({Hotkeys.Display(keys)})" : caption;

    [ObservableProperty]
    private int _volume;
    private int _volumeAtLoad;
    partial void OnVolumeChanged(int value)
    {
        // Applied to the player first, then saved on every change.
        Player.SetVolume(value);
        Settings.VolumePercent = value;
        _saveSettings();
    }

    [RelayCommand(CanExecute = nameof(CanVolume))]
    private void VolumeReset() => Volume = _volumeAtLoad;

    /// <summary>
    /// While background music plays the texts show neutral values, not the song's.
    /// </summary>
    public string PitchText => PitchedEntry.FormatPitch(BackgroundPlaying ? 0 : Player.Pitch);
    public string TempoText => SongAdjust.TempoText(BackgroundPlaying ? 0 : Player.Tempo);
    public string GainText => SongAdjust.GainText(BackgroundPlaying ? 0 : Player.GainDb);

    /// <summary>What is playing now, which can be neither the selected one (between two songs) nor the player's (while the background music is playing instead).</summary>
    public string NowPlaying => Background.NowPlaying is { } background ? L.T("Musica di sottofondo: {0}", background)
        : Player.Current?.DisplayName ?? L.T("Nessun brano in riproduzione");

    /// <summary>The player's warning about the song. Nothing while the background music is playing instead.</summary>
    public string? SongWarning => BackgroundPlaying ? null : Player.SongWarning is { } w ? $"⚠ {w}" : null;
    public string? SongRange => BackgroundPlaying ? null : Player.SongRange;
    /// <summary>The notes of the playing song.</summary>
    public string CurrentNotes => Player.Current?.Notes ?? "";

    // ---- transport, which addresses the presentation too while one is active or running ----
    private bool PresentationMode => Presentation.IsActive || Presentation.IsRunning;

    [RelayCommand(CanExecute = nameof(CanTransport))]
    private void PlayPause()
    {
        // The CanExecute gate can be passed by callers invoking the method directly, so it is
        // checked again.
        if (QuizOn) return; // The quiz game owns the transport while its overlay is up.
        if (PresentationMode)
        {
            // While counting down to the start, the press is ignored, so the start isn't triggered
            // twice.
            if (Presentation.IsRunning) Presentation.TogglePlayPause();
            else if (!Presentation.IsCounting) Presentations.StartCommand.Execute(null);
            return;
        }
        // Nothing on the main playlist yet — the first press starts the queued songs; once one is there, the button plays, pauses and resumes exactly as before.
        if (Player.IsIdle && !Player.IsCued && !Player.IsLoading && Queue.IsOn && Queue.PlayNext()) return;
        // Nothing loaded → play the selected song, or ask for one.
        if (Player.Current is null && !Player.IsLoading)
        {
            // A missing PlaySelected callback counts as "nothing selected" and shows the hint.
            if (PlaySelected?.Invoke() != true) _dialogs.Info(L.T("Riproduci"), L.T("Seleziona un brano da riprodurre."));
            return;
        }
        Player.TogglePlayPause();
    }
    /// <summary>Pressing play with no song loaded — plays the selected song.</summary>
    public Func<bool>? PlaySelected { get; set; }

    [RelayCommand(CanExecute = nameof(CanTransport))]
    private void Stop()
    {
        // Stopping while only the background music plays silences it too.
        var background = Player.IsIdle && BackgroundPlaying;
        // The presentation stops before the player, so the presentation doesn't move on to its
        // next song.
        Presentation.Stop();
        Player.Stop();
        if (background) Background.Silence();
    }

    /// <summary>Stopping for the stage: the background music then wakes up.</summary>
    public void StopForStage()
    {
        Presentation.Stop();
        // Player.Stop runs only when a song is loaded or something is playing. Wake follows
        // regardless.
        if (Player.Current is not null || !Player.IsIdle) Player.Stop();
        Background.Wake();
    }
    [RelayCommand(CanExecute = nameof(CanTransport))]
    private Task Next()
    {
        // During a presentation, Next and Previous move its cursor to the end or the start instead
        // of changing songs.
        if (!PresentationMode) return Player.NextAsync();
        Presentations.CursorToEnd();
        return Task.CompletedTask;
    }
    [RelayCommand(CanExecute = nameof(CanTransport))]
    private Task Previous()
    {
        if (!PresentationMode) return Player.PreviousAsync();
        Presentations.CursorToStart();
        return Task.CompletedTask;
    }
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void PitchUp() => Player.SetPitch(Player.Pitch + 1);
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void PitchDown() => Player.SetPitch(Player.Pitch - 1);
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void PitchReset() => Player.SetPitch(0);
    /// <summary>
    /// Tempo moves in steps of 2; pitch and gain move in steps of 1.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void TempoUp() => Player.SetTempo(Player.Tempo + SongAdjust.TempoStep);
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void TempoDown() => Player.SetTempo(Player.Tempo - SongAdjust.TempoStep);
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void TempoReset() => Player.SetTempo(0);
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void GainUp() => Player.SetGain(Player.GainDb + 1);
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void GainDown() => Player.SetGain(Player.GainDb - 1);
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void GainReset() => Player.SetGain(0);
    /// <summary>Back to the gain this file was loaded with — not simply 0.</summary>
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void GainRestore() => Player.SetGain(Player.LoadedGainDb);
    /// <summary>Stop with a fade of the configured seconds — during a presentation, the presentation fades too.</summary>
    [RelayCommand(CanExecute = nameof(CanAdjust))]
    private void FadeOut()
    {
        // A finished presentation still goes through here, so the Stop below stops it completely.
        if (PresentationMode || Presentation.IsFinished)
        {
            if (!Presentation.IsRunning || !Player.IsPlaying) { Stop(); return; } // Between the presentation's songs there is nothing to cut short.
            // Seconds are converted to milliseconds: 5 s becomes 5000.
            Presentation.FadeOut(Settings.FadeOutSeconds * 1000);
        }
        // Runs in every remaining case, so a running presentation and its song fade together.
        Player.FadeOut();
    }
    [RelayCommand(CanExecute = nameof(CanAdjust))]
    private Task MixNow() => Player.MixNowAsync();
    [RelayCommand] private void MidiPanic()
    {
        var now = Environment.TickCount64;
        // Elapsed time uses the monotonic tick count, so clock changes don't matter. A press
        // within 1500 ms of the last accepted one is dropped and doesn't restart the pause:
        // presses at 0, 1000 and 1600 ms send panics at 0 and 1600 only.
        if (now - _lastMidiPanic < MidiPanicPauseMs) return;
        _lastMidiPanic = now;
        Player.Engine.MidiPanic();
    }

    public bool HasSyncedText => !BackgroundPlaying && (Player.CdgData is not null || Player.Lines.Count > 0);
    /// <summary>
    /// Signed text: 50 shows "+50", -100 shows "-100". Zero, or background music playing, shows
    /// "0".
    /// </summary>
    public string SyncOffsetText => Player.SyncOffsetMs != 0 && !BackgroundPlaying ? Player.SyncOffsetMs.ToString("+0;-0") : "0";
    /// <summary>
    /// Earlier adds 50 ms to the offset and later subtracts 50. Two presses earlier from 0 give
    /// +100.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void SyncEarlier() => Player.SetSyncOffset(Player.SyncOffsetMs + SyncOffsetStepMs);
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void SyncLater() => Player.SetSyncOffset(Player.SyncOffsetMs - SyncOffsetStepMs);
    [RelayCommand(CanExecute = nameof(CanAdjust))] private void SyncOffsetReset() => Player.SetSyncOffset(0);
    private const int SyncOffsetStepMs = 50;

    private void OnPlayerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(Player.Pitch): OnPropertyChanged(nameof(PitchText)); break;
            case nameof(Player.Tempo): OnPropertyChanged(nameof(TempoText)); break;
            case nameof(Player.GainDb): OnPropertyChanged(nameof(GainText)); break;
            case nameof(Player.SyncOffsetMs): OnPropertyChanged(nameof(SyncOffsetText)); break;
            case nameof(Player.SongWarning):
            // The names are the same on both objects, so the player's own name is passed on.
            case nameof(Player.SongRange): OnPropertyChanged(e.PropertyName!); break;
            case nameof(Player.Lines):
            case nameof(Player.CdgData): OnPropertyChanged(nameof(HasSyncedText)); break;
            case nameof(Player.Chords): OnPropertyChanged(nameof(ShowChordsButton)); break;
            case nameof(Player.Current):
                // The level this song entered with becomes its own — what "reset" returns to.
                if (Player.Current is { } c && c.Id != _volumeAtLoadSongId) { _volumeAtLoadSongId = c.Id; _volumeAtLoad = Volume; }
                // A new song can change its MIDI status and chords, so both tool visibilities are
                // recomputed.
                OnPropertyChanged(nameof(NowPlaying)); OnPropertyChanged(nameof(CurrentNotes)); OnPropertyChanged(nameof(ShowMidiTools)); OnPropertyChanged(nameof(ShowChordsButton)); break;
        }
    }

    private long? _volumeAtLoadSongId;

    // A MIDI panic is not repeated within this pause.
    private const long MidiPanicPauseMs = 1500;
    private long _lastMidiPanic = -MidiPanicPauseMs; // open from the first press – a fresh start counts from zero

    /// <summary>Called after the settings changed so the UI reflects their values.</summary>
    public void SettingsApplied()
    {
        OnPropertyChanged(nameof(FontScale));
        OnPropertyChanged(nameof(FontScaleText));
        OnPropertyChanged(nameof(HighlightColor)); OnPropertyChanged(nameof(BackgroundColor));
        OnPropertyChanged(nameof(TextColor)); OnPropertyChanged(nameof(CurrentLineColor)); OnPropertyChanged(nameof(SungLineColor));
        OnPropertyChanged(nameof(TitleColor)); OnPropertyChanged(nameof(ArtistColor)); OnPropertyChanged(nameof(LeadInColor));
        OnPropertyChanged(nameof(ChordColor)); OnPropertyChanged(nameof(VoiceColors)); OnPropertyChanged(nameof(LeadInThresholdSeconds)); OnPropertyChanged(nameof(LeadInLabel));
        OnPropertyChanged(nameof(SmoothWipe)); OnPropertyChanged(nameof(Dissolve)); OnPropertyChanged(nameof(HighlightCurrentLine)); OnPropertyChanged(nameof(LargeLyricsFont));
        OnPropertyChanged(nameof(ScrollingLyrics));
        OnPropertyChanged(nameof(LyricsLines)); OnPropertyChanged(nameof(LyricsFont)); OnPropertyChanged(nameof(LyricsCase));
        OnPropertyChanged(nameof(ShowSongInfo)); OnPropertyChanged(nameof(SongInfoSeconds)); OnPropertyChanged(nameof(KfnBackground));
        OnPropertyChanged(nameof(SongProgressBar));
        OnPropertyChanged(nameof(LiveLyrics));
        OnPropertyChanged(nameof(LiveOnPc)); OnPropertyChanged(nameof(LiveFontScale)); OnPropertyChanged(nameof(FontScaleTitle));
        OnPropertyChanged(nameof(GuideVoiceCaption));
        OnPropertyChanged(nameof(MidiPanicCaption));
        OnPropertyChanged(nameof(ChordsMode)); OnPropertyChanged(nameof(ChordsOn)); OnPropertyChanged(nameof(ChordNotation)); OnPropertyChanged(nameof(ChordsCaption));
        MidiStrip.SettingsApplied();
        // Chords are reloaded because the notation or mode may have changed.
        Player.ReloadChords();
        Player.SetPitch(Player.Pitch); // Reapplies the pitch with the new settings.
    }

    /// <summary>Add the songs to the given playlist, or to a new one.</summary>
    public void AddToPlaylist(IReadOnlyList<SongListItem> songs, PlaylistInfo? playlist)
        => Playlists.AddSongs(songs, playlist, "");

    /// <summary>Open the files and folders just dropped on the window.</summary>
    public async Task OpenFilesAsync(IReadOnlyList<string> paths)
    {
        // Only the folders matter here. When none can be found from the dropped paths, nothing is
        // opened.
        var (folders, _) = LibraryPaths.DroppedFolders(paths);
        if (folders.Count == 0) return;
        await Library.OpenFoldersAsync(folders);

        // The songs actually chosen, as rows — a drag of several is offered as a new playlist.
        var songs = Library.SongsOf(LibraryPaths.OpenedFiles(paths));
        // A single song is only opened. Two or more ask before making a playlist.
        if (songs.Count >= 2 && _dialogs.Confirm(L.T("Nuova playlist"), L.T("Creare una playlist con i {0} brani scelti?", songs.Count)))
        {
            var name = Playlists.AddSongs(songs, null, LibraryPaths.PlaylistName(paths));
            // Names can repeat, so the highest id picks the playlist just created.
            if (name is not null) Playlists.SelectedPlaylist = Playlists.Playlists.Where(p => p.Name == name).MaxBy(p => p.Id);
        }
    }

    /// <summary>Play the songs just dropped on the window — their folders then join the library.</summary>
    public async Task PlayFilesAsync(IReadOnlyList<string> paths)
    {
        var songs = Library.SongsOf(paths);
        // Nothing recognized as a song means nothing plays and no folder is added.
        if (songs.Count == 0) return;
        // Not awaited, so playback starts while the folders are still being added to the library.
        _ = Player.PlayAsync(songs, 0);
        await Library.AddFoldersAsync(LibraryPaths.DroppedFolders(paths).Item1);
    }
}
