/*
 * Holds lyrics display, chord, playback, mixing and recording settings as fields marked
 * ObservableProperty. The toolkit's source generator turns each one into a public property that
 * raises change notifications. The extra attributes make a change also re-notify a derived
 * property or re-query a command's CanExecute.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Changing this also raises PropertyChanged for LiveRowsHint, so bindings on that derived
    /// value refresh; the other fields tagged the same way behave alike.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LiveRowsHint))]
    private bool _highlightCurrentLine;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LiveRowsHint))]
    private bool _largeLyricsFont;     // bigger lyrics typeface

    /// <summary>
    /// A change here refreshes FixedLyricsLines instead of LiveRowsHint.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FixedLyricsLines))]
    private bool _scrollingLyrics;

    [ObservableProperty] private int _lyricsLines = 5;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LiveRowsHint))]
    private string _lyricsFont = ""; // "" = default

    [ObservableProperty] private string _lyricsCase = "AsIs";

    /// <summary>
    /// Kept as a string that starts at "Off"; IsLiveOn is re-notified whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLiveOn))]
    private string _liveLyrics = "Off";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChordsOn))]
    private string _chords = "Off";

    [ObservableProperty] private string _chordNotation = "";
    [ObservableProperty] private string _chordDetail = ChordDetails.Simple;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LiveRowsHint))]
    private int _liveFontScale = 100;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LiveRowsHint))]
    private bool _showSongInfo;

    [ObservableProperty] private int _songInfoSeconds = 120;
    [ObservableProperty] private bool _kfnBackground;
    [ObservableProperty] private bool _songProgressBar;

    [ObservableProperty] private bool _autoAdvance = true;
    [ObservableProperty] private bool _fuzzySearch;
    [ObservableProperty] private bool _showSubfolderSongs; // include songs in subfolders of the song folders
    [ObservableProperty] private bool _extendedPitch;

    /// <summary>
    /// One attribute on a comma-separated declaration generates a property for each field, so
    /// FirstNoteAudio starts true and FirstNoteMidi starts false.
    /// </summary>
    [ObservableProperty] private bool _firstNoteAudio = true, _firstNoteMidi;
    [ObservableProperty] private bool _lastNoteAudio, _lastNoteMidi;
    [ObservableProperty] private bool _leadInPadding = true;
    [ObservableProperty] private bool _normalizeVolume;
    [ObservableProperty] private int _fadeOutSeconds = 3;

    [ObservableProperty] private bool _mixEnabled;
    [ObservableProperty] private int _crossfadeSeconds = 3;

    [ObservableProperty] private string _recordingFolder = "";
    [ObservableProperty] private bool _recordingWav;
    [ObservableProperty] private int _recordingMicLatencyMs;

    /// <summary>
    /// Each change makes OpenMusicProgramFolderCommand re-evaluate whether it can run, so its
    /// enabled state follows this folder.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenMusicProgramFolderCommand))]
    private string _musicProgramFolder = "";

    /// <summary>
    /// With no initializer, this starts at the enum's default value.
    /// </summary>
    [ObservableProperty] private RecordingSource _selectedRecordingSource;
}
