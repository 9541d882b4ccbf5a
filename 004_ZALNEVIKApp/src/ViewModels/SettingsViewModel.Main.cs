using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Audio;
using ZALNEVIK.Audio.Midi;
using ZALNEVIK.Core;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

/// <summary>
/// The main part of the settings view model: the constructor reads the settings into the window's
/// controls (the mirror of <see cref="ApplyTo"/>), and the lists the pickers offer.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly IDialogs _dialogs;
    private readonly Func<AudioEngine> _engine;
    /// <summary>A copy: the window's module switches reach the settings only through ApplyTo.</summary>
    private readonly AppModules _modules;
    private readonly Func<string, IReadOnlyList<string>, int> _countRemovable;
    private readonly Func<string?, MetronomeSound, int, bool, string?>? _testMetronome;

    // A saved device that is not plugged in is listed as a placeholder; while it stays picked, the
    // saved id is kept.
    private readonly DeviceChoice? _missingMetronomeShown, _missingPreviewShown;
    private readonly string? _savedMetronomeDeviceId, _savedPreviewDeviceId;
    private readonly RecordingSource? _missingSourceShown;

    /// <summary>The output delays by device id, edited for the device the output resolves to.</summary>
    private readonly Dictionary<string, int> _outputDelays;
    private string? _delayDeviceId;
    private string[] _voiceColors;
    private string? _idleLogoPath;
    private bool _idleLogoChanged;

    /// <param name="engine">The engine in use: its ASIO inputs and control panel.</param>
    /// <param name="countRemovable">How many songs leave the library with a folder, the other roots kept.</param>
    /// <param name="testMetronome">Plays test beats on a device; returns the error to show, or null.</param>
    public SettingsViewModel(AppSettings s, IDialogs dialogs, Func<AudioEngine> engine,
        Func<string, IReadOnlyList<string>, int> countRemovable,
        Func<string?, MetronomeSound, int, bool, string?>? testMetronome,
        bool battleRunning, bool canEditPort, bool canEditPin)
    {
        _dialogs = dialogs;
        _engine = engine;
        _countRemovable = countRemovable;
        _testMetronome = testMetronome;
        _modules = s.Modules.Clone();
        BattleRunning = battleRunning;
        CanEditPort = canEditPort;
        CanEditPin = canEditPin;

        // The fields are written directly: the change hooks (theme, colours, device) must not run
        // while the settings are only being read.
        LibraryRoots = [.. s.LibraryRoots];
        _highlightColor = s.HighlightColor;
        _backgroundColor = s.BackgroundColor;
        _textColor = s.TextColor;
        _currentLineColor = s.CurrentLineColor;
        _sungLineColor = s.SungLineColor;
        _titleColor = s.TitleColor;
        _artistColor = s.ArtistColor;
        _leadInColor = s.LeadInColor;
        _chordColor = s.ChordColor;
        _voiceColors = DuetColors.Normalize(s.VoiceColors);
        StageColorRows = [.. new[]
        {
            StageColorKind.Background, StageColorKind.Highlight, StageColorKind.Text, StageColorKind.CurrentLine,
            StageColorKind.SungLine, StageColorKind.Title, StageColorKind.Artist, StageColorKind.LeadIn, StageColorKind.Chord,
        }.Select(k => new StageColorRow(k, ColorName(k)))];
        VoiceColorRows = [.. Enumerable.Range((int)StageColorKind.Voice1, 5)
            .Select(k => new StageColorRow((StageColorKind)k, ColorName((StageColorKind)k)))];
        _fontScale = s.FontScale;
        _leadInThreshold = s.LeadInThresholdSeconds;
        _leadInShowSeconds = s.LeadInShowSeconds;
        _leadInText = s.LeadInText ?? DefaultLeadInText;
        _smoothWipe = s.SmoothWipe;
        _dissolveLyrics = s.DissolveLyrics;
        _dissolveSeconds = s.DissolveSeconds;
        _dissolveSize = s.DissolveSize;
        _dissolveAmount = s.DissolveAmount;
        _dissolveDirection = s.DissolveDirection;
        _dissolveColor = s.DissolveColor;
        _highlightCurrentLine = s.HighlightCurrentLine;
        _largeLyricsFont = s.LargeLyricsFont;
        _scrollingLyrics = s.ScrollingLyrics;
        _lyricsLines = s.LyricsLines;
        _lyricsFont = s.LyricsFont;
        _lyricsCase = s.LyricsCase;
        _liveLyrics = s.LiveLyrics;
        _liveFontScale = s.LiveFontScale;
        _chords = s.Chords;
        _chordNotation = s.ChordNotation;
        _chordDetail = s.ChordDetail;
        _showSongInfo = s.ShowSongInfo;
        _songInfoSeconds = s.SongInfoSeconds;
        _kfnBackground = s.KfnBackground;
        _songProgressBar = s.SongProgressBar;
        _idleLogoPath = IdleScreen.LogoPath(AppPaths.DataDir, s.IdleLogo);
        _idleLogoPreview = _idleLogoPath is null ? null : QueueViewModel.LoadImage(_idleLogoPath);
        _idleNextSingers = s.IdleNextSingers;
        _screenName = s.ScreenName;

        _autoAdvance = s.AutoAdvance;
        _fuzzySearch = s.FuzzySearch;
        _showSubfolderSongs = s.LibraryShowSubfolderSongs;
        _extendedPitch = s.MaxPitchSemitones > 6;
        _firstNoteAudio = s.FirstNoteAudio;
        _firstNoteMidi = s.FirstNoteMidi;
        _lastNoteAudio = s.LastNoteAudio;
        _lastNoteMidi = s.LastNoteMidi;
        _leadInPadding = s.LeadInPadding;
        _normalizeVolume = s.NormalizeVolume;
        _fadeOutSeconds = s.FadeOutSeconds;
        _mixEnabled = s.MixEnabled;
        _crossfadeSeconds = s.CrossfadeSeconds;
        _recordingFolder = string.IsNullOrWhiteSpace(s.RecordingFolder) ? AppPaths.DefaultRecordingsDir : s.RecordingFolder;
        _recordingMicLatencyMs = (int)Math.Round(s.RecordingMicLatencyMs);
        _recordingWav = s.RecordingWav;
        _musicProgramFolder = s.MusicProgramFolder ?? "";
        var inputs = SafeList(AudioDevices.Inputs);
        var outputs = SafeList(AudioDevices.Outputs);
        var sources = RecordingViewModel.Sources(inputs, outputs).ToList();
        _selectedRecordingSource = sources.FirstOrDefault(x => RecordingViewModel.IsConfigured(s, x))!;
        if (_selectedRecordingSource is null)
        {
            var saved = RecordingViewModel.ConfiguredSource(s);
            _missingSourceShown = saved with { Name = L.T("{0} (non collegato)", saved.DeviceId) };
            sources.Add(_missingSourceShown);
            _selectedRecordingSource = _missingSourceShown;
        }
        RecordingSources = sources;

        // Audio output: Windows' outputs, then the ASIO drivers.
        var devices = new List<DeviceChoice> { DeviceChoice.WasapiDefault };
        devices.AddRange(outputs.Select(d => new DeviceChoice(d.Id, d.Name)));
        devices.AddRange(SafeList<string>(() => NAudio.Wave.AsioOut.GetDriverNames()).Select(n => new DeviceChoice(AsioIds.Output(n), "ASIO: " + n)));
        _selectedDevice = Pick(devices, s.OutputDeviceId, out _);
        Devices = devices;
        _delayDeviceId = AudioDevices.ResolveOutputId(_selectedDevice.Id);
        _outputDelays = new(s.OutputDelaysMs);
        _audioLatencyMs = s.AudioLatencyMs;
        Latencies = WithValue([20, 30, 40, 50, 60, 70, 80, 100, 150, 200], s.AudioLatencyMs);

        var windowsOutputs = outputs.Select(d => new DeviceChoice(d.Id, d.Name)).ToList();
        var preview = new List<DeviceChoice> { DeviceChoice.WasapiDefault };
        preview.AddRange(windowsOutputs);
        _selectedPreviewDevice = Pick(preview, s.PreviewDeviceId, out _missingPreviewShown);
        _savedPreviewDeviceId = s.PreviewDeviceId;
        PreviewDevices = preview;

        var metronome = new List<DeviceChoice> { DeviceChoice.None };
        metronome.AddRange(windowsOutputs);
        _selectedMetronomeDevice = Pick(metronome, s.MetronomeDeviceId, out _missingMetronomeShown);
        _savedMetronomeDeviceId = s.MetronomeDeviceId;
        MetronomeDevices = metronome;
        MetronomeSounds = [.. Enum.GetValues<MetronomeSound>().Select(m => m == MetronomeSound.Cowbell
            ? MetronomeSoundChoice.Cowbell : new MetronomeSoundChoice(m, MetronomeSoundChoice.NameOf(m)))];
        _selectedMetronomeSound = MetronomeSounds.First(m => m.Sound == s.MetronomeSound);
        CountIns = [CountInChoice.Off, new(1, L.T("1 battuta")), new(2, L.T("2 battute"))];
        _selectedCountIn = CountIns.FirstOrDefault(c => c.Bars == s.MetronomeCountInBars) ?? CountInChoice.Off;
        _metronomeVolume = s.MetronomeVolumePercent;
        _metronomeAccent = s.MetronomeAccent;
        _metronomeDelayMs = s.MetronomeDelayMs;

        Languages = [LanguageChoice.System, .. L.AllCodes.Select((c, i) => new LanguageChoice(c, L.Names[i]))];
        _selectedLanguage = Languages.FirstOrDefault(l => string.Equals(l.Code, s.Language, StringComparison.OrdinalIgnoreCase))
                            ?? LanguageChoice.System;
        Themes = [ThemeChoice.Dark, new(AppSettings.ThemeLight, L.T("Chiaro")), new(AppSettings.ThemeSystem, L.T("Come Windows"))];
        _selectedTheme = Themes.FirstOrDefault(t => t.Code == s.Theme) ?? ThemeChoice.Dark;
        UiScales = [.. AppSettings.UiScaleOptions.Select(p => p == 100 ? UiScaleChoice.Percent100 : new UiScaleChoice(p, $"{p} %"))];
        _selectedUiScale = UiScales.FirstOrDefault(u => u.Percent == s.UiScalePercent) ?? UiScaleChoice.Percent100;
        ShortcutRows = [.. Shortcuts.Defaults.Select(d =>
            new ShortcutRow(d.Action, ShortcutName(d.Action), s.Shortcuts.GetValueOrDefault(d.Action, "")))];
        _shortcutMessage = "";

        // MIDI.
        SoundFonts = [.. MidiChoices.SoundFonts(s.MidiSoundFonts)];
        _selectedSoundFont = SoundFonts.FirstOrDefault(f => string.Equals(f.Path, s.MidiSoundFont, StringComparison.OrdinalIgnoreCase))
                             ?? SoundFonts[0];
        _midiGainDb = s.MidiGainDb;
        _midiReverb = s.MidiReverb;
        _midiReverbPercent = s.MidiReverbPercent;
        _midiChorus = s.MidiChorus;
        _midiChorusPercent = s.MidiChorusPercent;
        Polyphonies = WithValue([64, 128, 256, 512, 1024], s.MidiPolyphony);
        _midiPolyphony = s.MidiPolyphony;
        _midiGuideAlwaysOff = s.MidiGuideAlwaysOff;
        _midiChannelStrip = s.MidiChannelStrip;
        MidiEncodings = MidiChoices.Encodings(L.T("Automatica"));
        _selectedMidiEncoding = MidiEncodings.FirstOrDefault(e => e.CodePage == s.MidiCodePage) ?? MidiEncodings[0];
        // The first entry is the internal synth (no port); a saved port that is unplugged stays listed.
        MidiOutputs = WithName([InternalMidi.DeviceName, .. SafeList(MidiPort.Names)], s.MidiOutputDevice);
        _midiOutput = s.MidiOutputDevice ?? InternalMidi.DeviceName;
        _midiOutputDelayMs = s.MidiOutputDelayMs;
        MidiInputs = WithName([InternalMidi.DeviceName, .. SafeList(MidiKeyboard.Names)], s.MidiInputDevice);
        _midiInput = s.MidiInputDevice ?? InternalMidi.DeviceName;
        Instruments = [.. SoundFontPresets.GeneralMidiOnly.Melodic.Select(p => p.Name)];
        _midiInputProgram = Instruments[Math.Clamp(s.MidiInputProgram, 0, Instruments.Length - 1)];
        _midiInputVolume = s.MidiInputVolumePercent;
        _midiInputFollowsPitch = s.MidiInputFollowsPitch;
        _midiInputThru = s.MidiInputThru;

        // Voice effect: the microphones, with the ASIO inputs of the engine in use.
        VoiceInputs = [new DeviceChoice(null!, L.T("Microfono predefinito di Windows")),
            .. inputs.Select(d => new DeviceChoice(d.Id, d.Name)),
            .. engine().AsioInputs.Select(d => new DeviceChoice(d.Id, d.Name))];
        _selectedVoiceInput = Pick(VoiceInputs, s.VoiceFxInputDeviceId, out _);
        VoiceChannels = [ChannelChoice.AllChannels, new(VoiceFxChannels.Left, L.T("Solo il canale sinistro")),
            new(VoiceFxChannels.Right, L.T("Solo il canale destro"))];
        _selectedVoiceChannel = VoiceChannels.FirstOrDefault(c => c.Value == s.VoiceFxInputChannel) ?? ChannelChoice.AllChannels;
        VoiceOutputs = [VoiceOutputChoice.Karaoke, VoiceOutputChoice.WasapiDefault,
            .. outputs.Select(d => new VoiceOutputChoice(VoiceFxOutputs.Device, d.Id, d.Name)),
            new(VoiceFxOutputs.None, null!, L.T("Nessuna (solo misure e registrazione)"))];
        _selectedVoiceOutput = s.VoiceFxOutputKind == VoiceFxOutputs.Device
            ? VoiceOutputs.FirstOrDefault(o => o.Kind == VoiceFxOutputs.Device && o.Id == s.VoiceFxOutputDeviceId)
              ?? AddMissing(VoiceOutputs, new VoiceOutputChoice(VoiceFxOutputs.Device, s.VoiceFxOutputDeviceId!, L.T("Dispositivo non collegato")))
            : VoiceOutputs.FirstOrDefault(o => o.Kind == s.VoiceFxOutputKind) ?? VoiceOutputChoice.Karaoke;
        VoiceBuffers = AppSettings.VoiceFxBufferOptions;
        _voiceBufferMs = s.VoiceFxBufferMs;

        // Remote pages.
        _port = s.RemotePort.ToString();
        _pin = s.RemotePin;
        _wifiName = s.WifiName;
        _wifiPassword = s.WifiPassword;
        _stageQrSeconds = s.RemoteQrOnStage ? s.RemoteQrSeconds : -1;
        StageQrCorners =
        [
            new(QrCorners.BottomRight, L.T("In basso a destra")), new(QrCorners.BottomLeft, L.T("In basso a sinistra")),
            new(QrCorners.TopRight, L.T("In alto a destra")), new(QrCorners.TopLeft, L.T("In alto a sinistra")),
        ];
        _stageQrCorner = s.RemoteQrCorner;
        _lockHoldSeconds = s.RemoteControlLockHoldSeconds;
        _autoLock = s.RemoteControlAutoLock;
        _autoLockSeconds = s.RemoteControlAutoLockSeconds;

        RefreshStageColors();
    }

    public ObservableCollection<string> LibraryRoots { get; }
    public IReadOnlyList<StageColorRow> StageColorRows { get; }
    public IReadOnlyList<StageColorRow> VoiceColorRows { get; }
    public IReadOnlyList<ShortcutRow> ShortcutRows { get; }
    public IReadOnlyList<RecordingSource> RecordingSources { get; }
    public IReadOnlyList<DeviceChoice> Devices { get; }
    public IReadOnlyList<DeviceChoice> PreviewDevices { get; }
    public IReadOnlyList<DeviceChoice> MetronomeDevices { get; }
    public IReadOnlyList<MetronomeSoundChoice> MetronomeSounds { get; }
    public IReadOnlyList<CountInChoice> CountIns { get; }
    public IReadOnlyList<LanguageChoice> Languages { get; }
    public IReadOnlyList<ThemeChoice> Themes { get; }
    public IReadOnlyList<UiScaleChoice> UiScales { get; }

    // The pickers of the lyrics page: the stored key and its name.
    public IReadOnlyList<LiveOption> LyricsCases { get; } =
        [new("AsIs", L.T("Come nel brano")), new("Upper", L.T("Tutto maiuscolo")), new("Lower", L.T("Tutto minuscolo"))];
    public IReadOnlyList<LiveOption> LiveModes { get; } =
        [new(LiveLyricsModes.Off, L.T("Spento")), new(LiveLyricsModes.Pc, L.T("Solo sullo schermo del PC")), new(LiveLyricsModes.All, L.T("Su tutti gli schermi"))];
    public IReadOnlyList<LiveOption> ChordModes { get; } =
        [new("Off", L.T("Spenti")), new("Pc", L.T("Solo sullo schermo del PC")), new("Regions", L.T("Su tutti gli schermi"))];
    public IReadOnlyList<LiveOption> ChordNotationOptions { get; } =
        [new("", L.T("Secondo la lingua")), new(ChordNotations.DoReMi, "Do Re Mi"), new(ChordNotations.Letters, "C D E"), new(ChordNotations.German, "C D E … H")];
    public IReadOnlyList<LiveOption> ChordDetailOptions { get; } =
        [new(ChordDetails.Simple, L.T("Semplici")), new(ChordDetails.Full, L.T("Completi"))];
    public IReadOnlyList<LiveOption> DissolveDirections { get; } =
        [new("Up", L.T("In alto")), new("Down", L.T("In basso")), new("Left", L.T("A sinistra")), new("Right", L.T("A destra"))];
    public IReadOnlyList<LiveOption> DissolveColors { get; } =
        [new("Sung", L.T("Colore del cantato")), new("Text", L.T("Colore del testo"))];
    public IReadOnlyList<string> LyricsFonts { get; } = [.. Fonts.SystemFontFamilies.Select(f => f.Source).Order()];

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RemoveIdleLogoCommand))]
    private ImageSource? _idleLogoPreview;

    [ObservableProperty] private string _screenName;
    [ObservableProperty] private int _idleNextSingers;
    [ObservableProperty] private string _port;
    [ObservableProperty] private string? _pin;
    [ObservableProperty] private string? _wifiName, _wifiPassword;

    /// <summary>-1 hides the QR on the stage, 0 shows it always, else for the song's first seconds.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStageQrOn))]
    private int _stageQrSeconds;

    [ObservableProperty] private string _stageQrCorner;
    [ObservableProperty] private int _lockHoldSeconds;
    [ObservableProperty] private bool _autoLock;
    [ObservableProperty] private int _autoLockSeconds;

    /// <summary>The delay of the output the chosen device resolves to, ms.</summary>
    public int OutputDelayMs
    {
        get => _delayDeviceId is { } id ? _outputDelays.GetValueOrDefault(id) : 0;
        set
        {
            if (_delayDeviceId is not { } id) return;
            _outputDelays[id] = Math.Clamp(value, 0, AppSettings.MaxOutputDelayMs);
            OnPropertyChanged();
        }
    }

    public int MaxOutputDelayMs => AppSettings.MaxOutputDelayMs;

    /// <summary>No delay can be kept for an output that does not resolve to a device.</summary>
    public bool CanSetOutputDelay => _delayDeviceId != null;

    public bool IsAsioSelected => AsioIds.IsAsio(SelectedDevice.Id);

    /// <summary>An ASIO driver sets its latency in its own control panel.</summary>
    public bool CanSetAudioLatency => !IsAsioSelected;

    [RelayCommand(CanExecute = nameof(IsAsioSelected))]
    private void ShowAsioPanel()
    {
        // The panel belongs to the driver the engine holds open: another driver opens once saved.
        var engine = _engine();
        if (engine.IsAsio && engine.DeviceId == SelectedDevice.Id) engine.ShowAsioControlPanel();
        else _dialogs.Info("ASIO", L.T("Salva le opzioni con questa uscita ASIO, poi apri il suo pannello."));
    }

    public string DefaultLeadInText => L.T("INIZIA A CANTARE TRA");

    /// <summary>The lead-in as the stage shows it, with a sample countdown; empty when it shows no text.</summary>
    public string PreviewLeadIn => LeadInShowSeconds ? (StageLayout.CleanLeadInText(LeadInText) ?? DefaultLeadInText) + " 3" : "";

    public string LiveRowsHint => L.T("Il testo live usa il carattere, l'evidenziazione e l'attesa del testo normale, a {0}X.", LiveFontScale);

    /// <summary>The number of lines is chosen only while the lyrics do not scroll.</summary>
    public bool FixedLyricsLines => !ScrollingLyrics;

    public bool IsLiveOn => LiveLyrics != LiveLyricsModes.Off;

    public bool IsChordsOn => Chords != "Off";

    // Chord names in the chosen notation: some already sung, the next ones to sing.
    public string PreviewSungChords => ChordSample(new Chord(0, ChordQuality.Major), new Chord(9, ChordQuality.Minor));
    public string PreviewChordsToSing => ChordSample(new Chord(5, ChordQuality.Major), new Chord(7, ChordQuality.Seventh));

    private string ChordSample(params Chord[] chords) =>
        string.Join("   ", chords.Select(c => ChordNames.Name(c, ChordNotations.Resolve(ChordNotation, L.Current))));

    /// <summary>Starts listening for the key of a shortcut row; the others stop.</summary>
    [RelayCommand]
    private void CaptureShortcut(ShortcutRow row)
    {
        foreach (var r in ShortcutRows) r.IsCapturing = r == row;
        ShortcutMessage = "";
    }

    /// <summary>The row that is waiting for its key, if any.</summary>
    public ShortcutRow? CapturingRow => ShortcutRows.FirstOrDefault(r => r.IsCapturing);

    /// <summary>
    /// A key pressed while a row waits: Esc cancels, Canc clears the row, an allowed gesture that no
    /// other row holds becomes the row's. A modifier alone (empty gesture) keeps waiting.
    /// </summary>
    public void Capture(ShortcutRow row, string gesture)
    {
        if (gesture.Length == 0) return;
        row.IsCapturing = false;
        ShortcutMessage = "";
        if (gesture == "Escape") return;
        if (gesture == "Delete") { row.Gesture = ""; return; }
        if (!Shortcuts.IsAllowed(gesture))
            ShortcutMessage = L.T("Usa Ctrl o Alt con un tasto, oppure Spazio, Pausa o F1-F24.");
        else if (ShortcutRows.FirstOrDefault(r => r != row && r.Gesture == gesture) is { } taken)
            ShortcutMessage = L.T("{0} è già usato per «{1}».", Hotkeys.Display(gesture), taken.Name);
        else
            row.Gesture = gesture;
    }

    private static string ShortcutName(string action) => action switch
    {
        Shortcuts.PlayPause => L.T("Play / pausa"),
        Shortcuts.FullScreen => L.T("Schermo dei testi"),
        Shortcuts.Search => L.T("Cerca in libreria"),
        Shortcuts.ScanLibrary => L.T("Aggiorna la libreria"),
        Shortcuts.GuideVoice => L.T("Voce guida"),
        Shortcuts.MidiPanic => L.T("Panico MIDI"),
        Shortcuts.Chords => L.T("Accordi"),
        _ => action,
    };

    private static string ColorName(StageColorKind kind) => kind switch
    {
        StageColorKind.Background => L.T("Sfondo"),
        StageColorKind.Highlight => L.T("Sillabe cantate"),
        StageColorKind.Text => L.T("Testo"),
        StageColorKind.CurrentLine => L.T("Riga da cantare"),
        StageColorKind.SungLine => L.T("Righe già cantate"),
        StageColorKind.Title => L.T("Titolo"),
        StageColorKind.Artist => L.T("Artista"),
        StageColorKind.LeadIn => L.T("Barra di attesa"),
        StageColorKind.Chord => L.T("Accordi"),
        StageColorKind.Together => L.T("Voci insieme"),
        _ => L.T("Voce {0}", kind - StageColorKind.Voice1 + 1),
    };

    /// <summary>The entry with the saved id; the first (default) entry for none; a placeholder, added
    /// to the list, for a saved device that is not plugged in.</summary>
    private static DeviceChoice Pick(IList<DeviceChoice> list, string? id, out DeviceChoice? missing)
    {
        missing = null;
        if (string.IsNullOrEmpty(id)) return list[0];
        if (list.FirstOrDefault(d => d.Id == id) is { } found) return found;
        return missing = AddMissing(list, new DeviceChoice(id, L.T("Dispositivo non collegato")));
    }

    private static T AddMissing<T>(IList<T> list, T item)
    {
        list.Add(item);
        return item;
    }

    /// <summary>The offered values with the saved one among them, in order.</summary>
    private static IReadOnlyList<int> WithValue(int[] values, int saved) => [.. values.Append(saved).Distinct().Order()];

    private static IReadOnlyList<string> WithName(List<string> names, string? saved) =>
        saved is null || names.Contains(saved) ? names : [.. names, saved];

    /// <summary>A device list; empty when the system cannot be asked (no audio service, no ASIO).</summary>
    private static IReadOnlyList<T> SafeList<T>(Func<IReadOnlyList<T>> read)
    {
        try { return read(); }
        catch (Exception) { return []; }
    }

    public sealed partial record DeviceChoice
    {
        /// <summary>The output Windows uses by default: no id is saved.</summary>
        public static DeviceChoice WasapiDefault { get; } = new(null!, L.T("Uscita predefinita di Windows"));

        /// <summary>No device of its own: the metronome then follows the preview.</summary>
        public static DeviceChoice None { get; } = new(null!, L.T("Come l'anteprima in cuffia"));
    }

    public sealed partial record LanguageChoice
    {
        /// <summary>The language of Windows: an empty code is saved.</summary>
        public static LanguageChoice System { get; } = new("", L.T("Lingua di Windows"));
    }

    public sealed partial record MetronomeSoundChoice
    {
        public static MetronomeSoundChoice Cowbell { get; } = new(MetronomeSound.Cowbell, NameOf(MetronomeSound.Cowbell));

        public static string NameOf(MetronomeSound sound) => sound switch
        {
            MetronomeSound.Click => L.T("Click"),
            MetronomeSound.Claves => L.T("Legnetti"),
            MetronomeSound.WoodBlock => L.T("Wood block"),
            MetronomeSound.SideStick => L.T("Bacchetta sul cerchio"),
            MetronomeSound.Cowbell => L.T("Campanaccio"),
            MetronomeSound.Bongo => L.T("Bongo"),
            _ => L.T("Charleston"),
        };
    }

    public sealed partial record CountInChoice
    {
        public static CountInChoice Off { get; } = new(0, L.T("Nessun conteggio"));
    }

    public sealed partial record ChannelChoice
    {
        public static ChannelChoice AllChannels { get; } = new(VoiceFxChannels.Both, L.T("Tutti e due i canali"));
    }

    public sealed partial record VoiceOutputChoice
    {
        /// <summary>The voice through the karaoke's own output, in the mix.</summary>
        public static VoiceOutputChoice Karaoke { get; } = new(VoiceFxOutputs.Karaoke, null!, L.T("Uscita del karaoke"));

        /// <summary>The voice on Windows' default output, apart from the karaoke.</summary>
        public static VoiceOutputChoice WasapiDefault { get; } = new(VoiceFxOutputs.Device, null!, L.T("Uscita predefinita di Windows"));
    }

    public sealed partial record ThemeChoice
    {
        public static ThemeChoice Dark { get; } = new(AppSettings.ThemeDark, L.T("Scuro"));
    }

    public sealed partial record UiScaleChoice
    {
        public static UiScaleChoice Percent100 { get; } = new(100, "100 %");
    }
}

public sealed partial record SoundFontChoice
{
    /// <summary>The bundled SoundFont, as the first entry of <see cref="MidiChoices.SoundFonts"/>.</summary>
    public static SoundFontChoice Default { get; } = new(null, L.T("GeneralUser GS (incluso)"));
}
