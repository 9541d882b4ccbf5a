using System;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.Audio;
using ZALNEVIK.Core;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

/// <summary>View model of the standalone settings window.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>Write the controls onto <paramref name="s"/>, report what changed, and
    /// normalize.</summary>
    public SettingsViewModel.Changes ApplyTo(AppSettings s)
    {
        // Folders to remove / add since the last apply.
        var removed = s.LibraryRoots.Except(LibraryRoots, StringComparer.OrdinalIgnoreCase)
            .Where(r => LibraryPaths.CoveringRoot(r, LibraryRoots) is null).ToList();
        // Roots added since the last apply, compared ignoring case, so a change of letter case
        // alone is neither added nor removed.
        var added = LibraryRoots.Except(s.LibraryRoots, StringComparer.OrdinalIgnoreCase).ToList();

        // Worked out before `s` is overwritten below, since afterwards both sides would match. A
        // latency change alone also counts as a device change, because the output has to be
        // reopened.
        var deviceChanged = s.OutputDeviceId != SelectedDevice.Id || s.AudioLatencyMs != AudioLatencyMs;

        // A missing (saved but unplugged) preview device is shown as a placeholder; while that
        // placeholder is picked, the saved id is kept.
        var previewChanged = SelectedPreviewDevice != _missingPreviewShown && s.PreviewDeviceId != SelectedPreviewDevice.Id;
        // Compares with the language in use right now, not the saved one, so any mismatch between
        // the two is reported as a change.
        var languageChanged = !string.Equals(L.CurrentCode, SelectedLanguage.Code, StringComparison.OrdinalIgnoreCase);

        // Copied into a new list for the same reason.
        s.LibraryRoots = [.. LibraryRoots];
        s.HighlightColor = HighlightColor;
        s.BackgroundColor = BackgroundColor;
        s.TextColor = TextColor;
        s.CurrentLineColor = CurrentLineColor;
        s.SungLineColor = SungLineColor;
        s.TitleColor = TitleColor;
        s.ArtistColor = ArtistColor;
        s.LeadInColor = LeadInColor;
        s.ChordColor = ChordColor;
        // Copied into a new list, so later edits to the window's colours do not reach the saved
        // settings.
        s.VoiceColors = [.. _voiceColors];
        s.FontScale = FontScale;
        s.LeadInThresholdSeconds = LeadInThreshold;
        s.LeadInShowSeconds = LeadInShowSeconds;
        // A trimmed box equal to the default is the default – store `null`, not a copy of it.
        var leadInText = StageLayout.CleanLeadInText(LeadInText) ?? "";
        // Because of the `?? ""`, a null from cleaning is compared as an empty string.
        s.LeadInText = leadInText == DefaultLeadInText ? null : leadInText;
        s.SmoothWipe = SmoothWipe;
        s.DissolveLyrics = DissolveLyrics;
        // Rounded to one decimal. For example, 1.26 is stored as 1.3.
        s.DissolveSeconds = Math.Round(DissolveSeconds, 1);
        s.DissolveSize = DissolveSize;
        s.DissolveAmount = DissolveAmount;
        s.DissolveDirection = DissolveDirection;
        s.DissolveColor = DissolveColor;
        s.HighlightCurrentLine = HighlightCurrentLine;
        s.LargeLyricsFont = LargeLyricsFont;
        s.ScrollingLyrics = ScrollingLyrics;
        s.LyricsLines = LyricsLines;
        s.LyricsFont = LyricsFont;
        s.LyricsCase = LyricsCase;
        s.LiveLyrics = LiveLyrics;
        s.LiveFontScale = LiveFontScale;
        s.Chords = Chords;
        // Off is not a mode to come back to.
        if (Chords != "Off") s.ChordsLastMode = Chords;
        s.ChordNotation = ChordNotation;
        s.ChordDetail = ChordDetail;
        s.ShowSongInfo = ShowSongInfo;
        s.SongInfoSeconds = SongInfoSeconds;
        s.KfnBackground = KfnBackground;
        s.SongProgressBar = SongProgressBar;
        ApplyIdleLogo(s);
        s.IdleNextSingers = IdleNextSingers;
        s.ScreenName = IdleScreen.CleanScreenName(ScreenName);
        // Library options that apply straight away.
        s.AutoAdvance = AutoAdvance;
        s.FuzzySearch = FuzzySearch;
        s.LibraryShowSubfolderSongs = ShowSubfolderSongs;
        // The toggle sets the pitch range. On allows ±12 semitones (an octave), off allows ±6.
        s.MaxPitchSemitones = ExtendedPitch ? 12 : 6;
        // Vocal editor (applies to the next song you open).
        s.FirstNoteAudio = FirstNoteAudio;
        s.FirstNoteMidi = FirstNoteMidi;
        s.LastNoteAudio = LastNoteAudio;
        s.LastNoteMidi = LastNoteMidi;
        s.LeadInPadding = LeadInPadding;
        // Audio (applies to the next song).
        s.NormalizeVolume = NormalizeVolume;
        s.FadeOutSeconds = FadeOutSeconds;
        s.MixEnabled = MixEnabled;
        s.CrossfadeSeconds = CrossfadeSeconds;
        // Choosing the default folder stores null, so the setting keeps following the default
        // instead of holding a copy of its path.
        s.RecordingFolder = RecordingFolder == AppPaths.DefaultRecordingsDir ? null : RecordingFolder;
        s.RecordingMicLatencyMs = RecordingMicLatencyMs;
        s.RecordingWav = RecordingWav;
        // An empty box means no folder and is stored as null.
        s.MusicProgramFolder = MusicProgramFolder.Length > 0 ? MusicProgramFolder : null;
        // `SelectedRecordingSource is null` while a configured capture port is missing AND the user
        // has not yet opened (and thereby re-confirmed) the picker: passing that null down would tell
        // `SetConfiguredSource` to clear the port and silently discard the user's configured capture
        // until they next reopen Settings. The placeholder means "keep as it is", exactly like the
        // missing output / preview devices next to it.
        if (SelectedRecordingSource != _missingSourceShown)
            RecordingViewModel.SetConfiguredSource(s, SelectedRecordingSource);
        s.OutputDeviceId = SelectedDevice.Id;
        if (previewChanged) s.PreviewDeviceId = SelectedPreviewDevice.Id;
        s.Language = SelectedLanguage.Code;
        // Theme (applied live too, so Save just confirms it; the caller closes the window).
        s.Theme = SelectedTheme.Code;
        // UI scale (applied live too, so Save just confirms it; the caller closes the window).
        s.UiScalePercent = SelectedUiScale.Percent;
        // Keys and controls. Order is meaningless in the map; duplicates cannot reach this far.
        s.Shortcuts = ShortcutRows.ToDictionary(r => r.Action, r => r.Gesture);

        // MIDI.
        s.MidiSoundFonts = SoundFonts.Select(f => f.Path!).OfType<string>().ToList();
        s.MidiSoundFont = SelectedSoundFont.Path;
        s.MidiGainDb = MidiGainDb;
        s.MidiReverb = MidiReverb;
        s.MidiReverbPercent = MidiReverbPercent;
        s.MidiChorus = MidiChorus;
        s.MidiChorusPercent = MidiChorusPercent;
        s.MidiPolyphony = MidiPolyphony;
        s.MidiGuideAlwaysOff = MidiGuideAlwaysOff;
        s.MidiChannelStrip = MidiChannelStrip;
        s.MidiCodePage = SelectedMidiEncoding.CodePage;
        // The port is stored only while a MIDI port is in use; otherwise it is cleared to null.
        s.MidiOutputDevice = UsesMidiPort ? MidiOutput : null;
        s.MidiOutputDelayMs = MidiOutputDelayMs;
        // The picked port only while the keyboard input is in use.
        s.MidiInputDevice = UsesKeyboard ? MidiInput : null;
        // Index of the chosen name (0 when it is not a known one).
        s.MidiInputProgram = Math.Max(0, Array.IndexOf(Instruments, MidiInputProgram));
        s.MidiInputVolumePercent = MidiInputVolume;
        s.MidiInputFollowsPitch = MidiInputFollowsPitch;
        s.MidiInputThru = MidiInputThru;

        // Lower latency.
        s.AudioLatencyMs = AudioLatencyMs;

        // Metronome.
        if (SelectedMetronomeDevice != _missingMetronomeShown) s.MetronomeDeviceId = SelectedMetronomeDevice.Id;
        s.MetronomeSound = SelectedMetronomeSound.Sound;
        s.MetronomeVolumePercent = MetronomeVolume;
        s.MetronomeAccent = MetronomeAccent;
        s.MetronomeCountInBars = SelectedCountIn.Bars;

        s.MetronomeDelayMs = MetronomeDelayMs;
        // Only positive delays are kept; a zero (or negative) entry is dropped, so a missing key
        // means no delay.
        s.OutputDelaysMs = _outputDelays.Where(d => d.Value > 0).ToDictionary(d => d.Key, d => d.Value);

        // Voice effect.
        s.VoiceFxInputDeviceId = SelectedVoiceInput.Id;
        s.VoiceFxInputChannel = SelectedVoiceChannel.Value;
        s.VoiceFxOutputKind = SelectedVoiceOutput.Kind;
        // Only a device needs its id; the monitor is "the default microphone" by definition.
        s.VoiceFxOutputDeviceId = SelectedVoiceOutput.Kind == "Device" ? SelectedVoiceOutput.Id : null;
        s.VoiceFxBufferMs = VoiceBufferMs;

        // Stage companion. The app may have fallen back to another port at launch, so only a freshly
        // entered valid port overwrites the saved one — reopening and saving must not rewrite
        // the saved value with that fallback.
        if (CanEditPort && TryParsePort(out var p)) s.RemotePort = p;
        // Blank or whitespace clears the pin to null; anything else is stored trimmed.
        if (CanEditPin) s.RemotePin = string.IsNullOrWhiteSpace(Pin) ? null : Pin.Trim();
        s.WifiName = WifiName;
        s.WifiPassword = WifiPassword;
        // -1 is the hide marker from the picker; any other value means the QR code is shown.
        s.RemoteQrOnStage = StageQrSeconds != -1;
        // Only a shown stage view overwrites what the picker said before, exactly like the port and
        // the pin: reopening and saving while hidden must not rewrite a real choice with the hide
        // marker.
        if (StageQrSeconds != -1) s.RemoteQrSeconds = StageQrSeconds;
        s.RemoteQrCorner = StageQrCorner;
        s.RemoteControlLockHoldSeconds = LockHoldSeconds;

        // Control lock (respect it on the remote pages too).
        s.RemoteControlAutoLock = AutoLock;
        s.RemoteControlAutoLockSeconds = AutoLockSeconds;

        // Modules: report whether they, and the effects among them, changed.
        var modulesChanged = s.Modules.SameAs(_modules) is false;
        // Compared before the clone below overwrites the saved modules; doing this after the
        // assignment would always report no change.
        var effectsModeChanged = s.Modules.Effects != _modules.Effects;
        // A clone, so later edits in the window do not reach the saved settings until the next
        // apply.
        s.Modules = _modules.Clone();

        // Normalize runs last, after every field is written, so it sees the whole new state; the
        // change flags were all worked out before any write and are not affected by it.
        s.Normalize();
        return new Changes(removed, added, deviceChanged, previewChanged, languageChanged, modulesChanged, effectsModeChanged);
    }

    [ObservableProperty]
    private string _shortcutMessage;

    [ObservableProperty]
    private string? _selectedRoot;

    [ObservableProperty]
    private string _highlightColor;

    [ObservableProperty]
    private string _backgroundColor;

    [ObservableProperty]
    private string? _textColor;

    [ObservableProperty]
    private string? _currentLineColor;

    [ObservableProperty]
    private string? _sungLineColor;

    [ObservableProperty]
    private string? _titleColor;

    [ObservableProperty]
    private string? _artistColor;

    [ObservableProperty]
    private string? _leadInColor;

    [ObservableProperty]
    private string? _chordColor;

    [ObservableProperty]
    private StagePreviewColors _stagePreview;

    [ObservableProperty]
    private int _fontScale;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LiveRowsHint))]
    private int _leadInThreshold;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewLeadIn))]
    private bool _leadInShowSeconds;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewLeadIn))]
    private string _leadInText;

    [ObservableProperty]
    private bool _smoothWipe;

    [ObservableProperty]
    private bool _dissolveLyrics;

    [ObservableProperty]
    private double _dissolveSeconds;

    [ObservableProperty]
    private int _dissolveSize;

    [ObservableProperty]
    private int _dissolveAmount;

    [ObservableProperty]
    private string _dissolveDirection;

    [ObservableProperty]
    private string _dissolveColor;
}
