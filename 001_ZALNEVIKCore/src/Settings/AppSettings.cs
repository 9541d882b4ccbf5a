using System.Text.Json.Serialization;
using ZALNEVIK.Core.Effects;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Core.Settings;

/// <summary>
/// The user's preferences, saved as a single JSON file.
/// Everything defaults to the values the app has always shipped with, so a
/// missing file (or a key added in a later version) leaves behaviour unchanged.
/// </summary>
public sealed partial class AppSettings {
    /// <summary>
    /// Upper bounds for the matching settings below; 600 and 60 and 10 are seconds, 1000 is
    /// milliseconds.
    /// </summary>
    public const int MaxMetronomeVolumePercent = 300;
    public const int MaxOutputDelayMs = 1000;
    /// <summary>
    /// The values Theme may hold.
    /// </summary>
    public const string ThemeDark = "dark";
    public const string ThemeLight = "light";
    public const string ThemeSystem = "system";
    public const int MaxRemoteQrSeconds = 600;
    public const int MaxLockHoldSeconds = 10;
    public const int MaxAutoLockSeconds = 60;
    public const int MaxStatsPeriodAmount = 99;

    /// <summary>Single-colour text highlight behind the synced syllables.</summary>
    public string HighlightColor { get; set; } = "#F97316";

    /// <summary>Solid background colour.</summary>
    public string BackgroundColor { get; set; } = "#000000";

    // Lyric colours and the lead-in text.
    public string? TextColor { get; set; }
    public string? CurrentLineColor { get; set; }
    public string? SungLineColor { get; set; }
    public string? TitleColor { get; set; }
    public string? ArtistColor { get; set; }
    public string? LeadInText { get; set; }

    /// <summary>One colour per duet voice, in voice order.</summary>
    public string[] VoiceColors { get; set; } = DuetColors.Defaults.ToArray();

    /// <summary>How big the on-screen text is on the output screens.</summary>
    public int FontScale { get; set; } = 3;

    /// <summary>A gap longer than this before a voice sings shows the lead-in
    /// background; a shorter gap stays on the singer's clean background.</summary>
    public int LeadInThresholdSeconds { get; set; } = 2;

    /// <summary>Show countdown numbers during a long lead-in.</summary>
    public bool LeadInShowSeconds { get; set; } = true;

    public bool SmoothWipe { get; set; }

    /// <summary>Sung lines dissolve away instead of simply disappearing.</summary>
    public bool DissolveLyrics { get; set; }

    /// <summary>The dissolve's options, or null while dissolving is off.</summary>
    [JsonIgnore]
    public DissolveOptions? Dissolve => DissolveLyrics
        ? new DissolveOptions(DissolveSeconds, DissolveSize, DissolveAmount, DissolveDirection, DissolveColor)
        : null;

    /// <summary>Length of the dissolve animation, seconds.</summary>
    public double DissolveSeconds { get; set; } = 1.2;

    /// <summary>How big each dissolving piece is: 1 = a single letter, larger = bigger chunks.</summary>
    public int DissolveSize { get; set; } = 2;

    /// <summary>How much of the sung line leaves at once, %.</summary>
    public int DissolveAmount { get; set; } = 60;

    /// <summary>Up / Down / Left / Right.</summary>
    public string DissolveDirection { get; set; } = "Up";

    /// <summary>Colour the dissolving pieces take: Sung (the sung colour) or Text.</summary>
    public string DissolveColor { get; set; } = "Sung";

    public bool LargeLyricsFont { get; set; } = true;

    /// <summary>How many lyric lines show at once.</summary>
    public int LyricsLines { get; set; } = 4;

    public bool HighlightCurrentLine { get; set; }
    public bool ScrollingLyrics { get; set; }

    /// <summary>The lyrics font: a file font, or "Segoe UI" for the app's own typeface.</summary>
    public string LyricsFont { get; set; } = "Segoe UI";

    /// <summary>How the lyrics are cased on display; AsIs leaves the song's text alone.</summary>
    public string LyricsCase { get; set; } = "AsIs";

    /// <summary>The live line under the sung lines; Off hides it.</summary>
    public string LiveLyrics { get; set; } = "Off";

    public int LiveFontScale { get; set; } = 2;

    /// <summary>How chords are shown beside the lyrics: Off, Pc or Regions.</summary>
    public string Chords { get; set; } = "Off";

    /// <summary>The chord mode last used: Pc or Regions.</summary>
    public string ChordsLastMode { get; set; } = "Pc";

    /// <summary>
    /// An empty string is the default notation.
    /// </summary>
    public string ChordNotation { get; set; } = "";

    /// <summary>How far a chord's name goes: Simple or Full.</summary>
    public string ChordDetail { get; set; } = "Simple";

    public ChordFrame ChordFrame { get; set; } = ChordFrame.Default;

    public AppModules Modules { get; set; } = new();

    /// <summary>Show the song info at the start of each song.</summary>
    public bool ShowSongInfo { get; set; } = true;

    /// <summary>How long the song-info card stays at the start of a song (0 = not at all).</summary>
    public int SongInfoSeconds { get; set; }

    /// <summary>A thin bar across the visuals showing the song's progression.</summary>
    public bool SongProgressBar { get; set; }
    /// <summary>
    /// Written out explicitly, although false is already the default.
    /// </summary>
    public bool MixEnabled { get; set; } = false;
    public bool FirstNoteAudio { get; set; }
    public bool FirstNoteMidi { get; set; }

    /// <summary>End audio songs just after their last lyric (on) or at the end of the file (off).</summary>
    public bool LastNoteAudio { get; set; }

    /// <summary>End MIDI songs just after their last note (on) or at the end of the file (off).</summary>
    public bool LastNoteMidi { get; set; }

    public bool LeadInPadding { get; set; }
    public bool NormalizeVolume { get; set; }

    public List<string> LibraryRoots { get; set; } = [];

    public bool FuzzySearch { get; set; }
    public bool OnlySongsWithLyrics { get; set; } = true;
    public bool LibraryFoldersVisible { get; set; } = true;
    public double LibraryFoldersWidth { get; set; } = 200;
    public List<string> LibraryHiddenColumns { get; set; } = [];
    public bool LibraryShowSubfolderSongs { get; set; }
    /// <summary>
    /// Compared with LibraryColumns.Revision.
    /// </summary>
    public int LibraryColumnsRevision { get; set; }

    /// <summary>
    /// Starts from a copy of the default hidden buttons, so editing this list never touches the
    /// shared default.
    /// </summary>
    public List<string> TopBarHiddenButtons { get; set; } = [.. TopBarButtons.HiddenByDefault];

    public int VolumePercent { get; set; } = 100;

    /// <summary>Most semitones the pitch can be shifted, either way.</summary>
    public int MaxPitchSemitones { get; set; } = 6;

    /// <summary>How long a fade-out takes before a song ends, seconds.</summary>
    public int FadeOutSeconds { get; set; } = 3;

    /// <summary>Length of a crossfade, seconds.</summary>
    public int CrossfadeSeconds { get; set; } = 6;

    public List<string> MidiSoundFonts { get; set; } = [];

    public bool MidiReverb { get; set; } = true;

    /// <summary>Reverb depth, %.</summary>
    public int MidiReverbPercent { get; set; } = 100;

    public bool MidiChorus { get; set; } = true;

    /// <summary>Chorus depth, %.</summary>
    public int MidiChorusPercent { get; set; } = 100;

    /// <summary>Maximum number of notes sounding at once.</summary>
    public int MidiPolyphony { get; set; } = 256;

    /// <summary>How loud the live keyboard over the karaoke MIDI is, %.</summary>
    public int MidiInputVolumePercent { get; set; } = 80;

    public bool MidiInputFollowsPitch { get; set; } = true;

    /// <summary>Audio latency, ms.</summary>
    public int AudioLatencyMs { get; set; } = 80;

    // Metronome: tick volume %, the first beat accented.
    public int MetronomeVolumePercent { get; set; } = 80;
    public bool MetronomeAccent { get; set; } = true;

    // Output device IDs → milliseconds of audio delayed on that
    // output, kept per device so swapping output cards never loses a value.
    public Dictionary<string, int> OutputDelaysMs { get; set; } = [];

    /// <summary>The delay set for a device, or 0 when it has none.</summary>
    public int OutputDelayFor(string? deviceId) =>
        deviceId != null && OutputDelaysMs.TryGetValue(deviceId, out int delay) ? delay : 0;

    public string? OutputDeviceId { get; set; }
    public string? MidiSoundFont { get; set; }
    public int MidiGainDb { get; set; }
    public bool MidiGuideAlwaysOff { get; set; }
    public bool MidiChannelStrip { get; set; }
    public int? MidiCodePage { get; set; }

    public string? MidiOutputDevice { get; set; }

    /// <summary>Delay applied to the MIDI output, ms, to line it up with audio
    /// the sound card already delays.</summary>
    public int MidiOutputDelayMs { get; set; }

    public string? MidiInputDevice { get; set; }
    public int MidiInputProgram { get; set; }
    public bool MidiInputThru { get; set; }
    public bool MetronomeOn { get; set; }
    public string? MetronomeDeviceId { get; set; }
    public MetronomeSound MetronomeSound { get; set; }
    public int MetronomeCountInBars { get; set; }
    public int MetronomeDelayMs { get; set; }

    public bool KfnBackground { get; set; } = true;

    /// <summary>The displays projected on, by screen id.</summary>
    public List<string> OutputScreens { get; set; } = [];

    /// <summary>How many singers after the current one show on the idle screen's Next card.</summary>
    public int IdleNextSingers { get; set; } = IdleScreen.DefaultNextSingers;

    /// <summary>The app's name, shown on the idle screen and page title.</summary>
    public string ScreenName { get; set; } = "Ixletia Karaoke Player";

    /// <summary>Advance to the next song automatically.</summary>
    public bool AutoAdvance { get; set; } = true;

    /// <summary>
    /// Files that MidiFile.IsMidiPath recognises follow the MIDI flag; every other path follows the
    /// audio flag.
    /// </summary>
    public bool StartsFromFirstNote(string path) =>
        MidiFile.IsMidiPath(path) ? FirstNoteMidi : FirstNoteAudio;

    /// <summary>
    /// Same split as StartsFromFirstNote: MIDI paths use LastNoteMidi, everything else uses
    /// LastNoteAudio.
    /// </summary>
    public bool EndsAtLastNote(string path) =>
        MidiFile.IsMidiPath(path) ? LastNoteMidi : LastNoteAudio;

    // The library grid can hide whole columns, but never the last visible one.
    public bool IsLibraryColumnVisible(string column) => !LibraryHiddenColumns.Contains(column);

    public void SetLibraryColumnVisible(string column, bool visible) {
        // Names outside the known column list are ignored, so a stray name never lands in the
        // hidden list.
        if (!LibraryColumns.All.Contains(column)) return;
        // Refuses to hide a column when every other column in the list is already hidden, so at
        // least one always stays visible.
        if (!visible && LibraryColumns.All.All(c => c == column || !IsLibraryColumnVisible(c))) return;
        // Removing first and adding back only when hiding keeps each name in the list at most
        // once, however often this is called.
        LibraryHiddenColumns.Remove(column);
        if (!visible) LibraryHiddenColumns.Add(column);
    }

    public bool IsTopBarButtonShown(string button) => !TopBarHiddenButtons.Contains(button);

    /// <summary>
    /// Unknown button names are ignored; the remove then add keeps the hidden list free of
    /// duplicates.
    /// </summary>
    public void SetTopBarButtonShown(string button, bool shown) {
        if (!TopBarButtons.All.Contains(button)) return;
        TopBarHiddenButtons.Remove(button);
        if (!shown) TopBarHiddenButtons.Add(button);
    }

    public string? LeadInColor { get; set; }
    public string? ChordColor { get; set; }

    public string? PreviewDeviceId { get; set; }
    public int PreviewVolumePercent { get; set; } = 80;
    public double? PreviewLeft { get; set; }
    public double? PreviewTop { get; set; }
    public double? PreviewWidth { get; set; }
    public double? PreviewHeight { get; set; }

    // The voice effects' input device and channel, and where the processed voice goes.
    public string? VoiceFxInputDeviceId { get; set; }
    public int VoiceFxInputChannel { get; set; }
    public string? VoiceFxOutputDeviceId { get; set; }
    public string VoiceFxOutputKind { get; set; } = VoiceFxOutputs.Karaoke;
    /// <summary>
    /// Not saved, so the voice effects always start off on a fresh load, whatever they were when
    /// the settings were last written.
    /// </summary>
    [JsonIgnore]
    public bool VoiceFxOn { get; set; }
    public double VoiceFxInputGainDb { get; set; }
    public double VoiceFxVolumeDb { get; set; }
    public int VoiceFxBufferMs { get; set; } = 20;
    /// <summary>
    /// The buffer sizes offered, in milliseconds.
    /// </summary>
    public static readonly int[] VoiceFxBufferOptions = [10, 20, 40];
    public VoiceFxSettings VoiceFx { get; set; } = new();
    public string VoiceFxPresetName { get; set; } = "natural";
    public List<VoiceFxPreset> VoiceFxUserPresets { get; set; } = [];
    public MasterFxSettings MasterFx { get; set; } = new();
    public string MasterFxPresetName { get; set; } = "flat";
    public List<MasterFxPreset> MasterFxUserPresets { get; set; } = [];

    // Effects window positions.
    public double? VoiceFxLeft { get; set; }
    public double? VoiceFxTop { get; set; }
    public double? MasterFxLeft { get; set; }
    public double? MasterFxTop { get; set; }

    public string? IdleLogo { get; set; }

    public bool RemoteEnabled { get; set; }
    public string? RemotePin { get; set; }
    public string? WifiName { get; set; }
    public string? WifiPassword { get; set; }
    public int RemotePort { get; set; } = 8080;
    public bool RemoteQrOnStage { get; set; }
    public int RemoteQrSeconds { get; set; } = 20;
    public string RemoteQrCorner { get; set; } = QrCorners.BottomRight;
    public bool RemoteControlEnabled { get; set; }
    public string? RemoteControlKey { get; set; }
    public int BackgroundMusicVolumePercent { get; set; } = 10;

    /// <summary>How long a hold unlocks the remote page, seconds.</summary>
    public int RemoteControlLockHoldSeconds { get; set; } = 2;

    /// <summary>
    /// Re-lock the remote page after it has been unlocked, once it has sat
    /// untouched <see cref="RemoteControlAutoLockSeconds"/> seconds.
    /// </summary>
    public bool RemoteControlAutoLock { get; set; } = true;
    public int RemoteControlAutoLockSeconds { get; set; } = 4;

    public string? RecordingFolder { get; set; }
    public bool RecordingAuto { get; set; }
    public string? RecordingSourceKind { get; set; }
    public string? RecordingSourceDevice { get; set; }
    public bool RecordingWav { get; set; }
    public double RecordingMicGainDb { get; set; }
    public double RecordingMicLatencyMs { get; set; } = 20;

    public bool PresentationVideo480 { get; set; }
    public bool PresentationVideo720 { get; set; }
    public bool PresentationVideo1080 { get; set; }
    public bool PresentationVideoExport { get; set; }

    public bool PresentationVideoCountdown { get; set; } = true;

    public string MusicManagerName { get; set; } = "";
    public string MusicManagerTaxId { get; set; } = "";
    public string? MusicProgramFolder { get; set; }
    public string Language { get; set; } = "";

    public string Theme { get; set; } = "dark";

    public int UiScalePercent { get; set; } = 100;

    /// <summary>
    /// The interface scale steps offered, in percent.
    /// </summary>
    public static readonly int[] UiScaleOptions = [100, 110, 125, 150];

    public int ThanksYear { get; set; }
    /// <summary>
    /// Starts from what Shortcuts.Normalize gives for no input.
    /// </summary>
    public Dictionary<string, string> Shortcuts { get; set; } = Settings.Shortcuts.Normalize(null);
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
    public double? SettingsWidth { get; set; }
    public double? SettingsHeight { get; set; }
    public bool SecondPlaylistVisible { get; set; }
    public long? SecondPlaylistId { get; set; }

    public bool SingersSettingsHidden { get; set; }
    public bool SingersActive { get; set; }

    public bool StatsAllTime { get; set; } = true;
    public bool StatsPeriodInYears { get; set; }
    public int StatsPeriodAmount { get; set; } = 12;
    /// <summary>
    /// The trailing 0 is one of the offered choices alongside the fixed counts.
    /// </summary>
    public static readonly int[] StatsLimits = [20, 50, 100, 200, 0];
    public int StatsLimit { get; set; } = 50;
    public double? MainSplit { get; set; }
    public double? PlaylistsSplit { get; set; }
    public double? SecondPlaylistSplit { get; set; }
    public double? PresentationTimelineHeight { get; set; }
    /// <summary>
    /// Left unset by the constructor, so it is null until a value is read from the file or
    /// assigned.
    /// </summary>
    public string LibrarySortColumn { get; set; }
    public bool LibrarySortDescending { get; set; }

    /// <summary>
    /// The shift is kept within plus or minus MaxPitchSemitones; with the default 6, a request of 9
    /// gives 6 and -8 gives -6.
    /// </summary>
    public int ClampPitch(int semitones) =>
        Math.Clamp(semitones, -MaxPitchSemitones, MaxPitchSemitones);

    public int BattleMaxEntries { get; set; } = 10;
    public int BattleJoinMinutes { get; set; } = 10;
    public int BattleVoteMinutes { get; set; } = 3;

    public int QuizJoinMinutes { get; set; } = 3;
    public int QuizStartSeconds { get; set; } = 10;
    public int QuizWheelSeconds { get; set; } = 5;

    public Dictionary<string, ColumnLayout> LibraryColumnLayouts { get; set; } = [];

    /// <summary>
    /// Anything not strictly between 0 and 1, NaN or infinity gives null, meaning no saved split; a
    /// value inside is kept between .05 and .95, so 0.01 becomes .05 and 0.99 becomes .95.
    /// </summary>
    public static double? NormalizeSplit(double? split) =>
        split is { } value && double.IsFinite(value) && value is > 0 and < 1
            ? Math.Clamp(value, .05, .95)
            : null;
}
