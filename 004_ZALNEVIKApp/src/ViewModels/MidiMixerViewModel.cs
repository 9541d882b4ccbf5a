/*
 * Drives a 16-channel MIDI mixer for the song that the player currently has. When the song is a
 * MIDI file, it parses the file on a worker thread to describe each channel and guess the melody
 * channel. It then fills one row per channel from the song's saved mix and the chosen SoundFont's
 * presets. An 80 ms timer polls the player's live channel state to flash active channels and show
 * the current instrument. Row edits, commands and combo changes all mutate one shared
 * `MidiSongSettings` object and push it back with `SetMidiMix`, while a load token discards
 * results from loads that have been overtaken.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Services;
using ZALNEVIK.Audio.Midi;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

public sealed partial class MidiMixerViewModel : ObservableObject, IDisposable
{
    private readonly PlayerService _player;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Per-channel counters filled by the player; a channel counts as active when its value differs
    /// from the one kept in `_lastNoteOns` at the previous poll.
    /// </summary>
    private readonly int[] _noteOns = new int[16];
    private readonly int[] _lastNoteOns = new int[16];
    private readonly int[] _programs = new int[16];
    private readonly int[] _banks = new int[16];
    private readonly bool[] _drums = new bool[16];
    private MidiSongSettings _settings = new();
    /// <summary>
    /// Stays empty until a MIDI file has been described, which is why several handlers bail out
    /// when its length is zero.
    /// </summary>
    private MidiChannelInfo[] _infos = [];
    private SoundFontPresets _presets = SoundFontPresets.GeneralMidiOnly;
    private int? _autoMelody;
    /// <summary>
    /// Bumped by every `LoadAsync`, so code resuming after an await can tell whether a newer load
    /// has started in the meantime.
    /// </summary>
    private int _loadToken;

    [ObservableProperty] private string _songText = "";
    [ObservableProperty] private SoundFontChoice? _soundFont;
    [ObservableProperty] private EncodingChoice? _encoding;
    [ObservableProperty] private IReadOnlyList<string> _melodyOptions = [];
    [ObservableProperty] private bool _hasMidi;
    [ObservableProperty] private int _melodyIndex;
    /// <summary>
    /// While true, the combo change handlers below skip saving, so values assigned during a load
    /// are not written back as user edits.
    /// </summary>
    private bool _loading;

    public MidiMixerViewModel(PlayerService player, AppSettings appSettings)
    {
        _player = player;
        // The first entry has a null path; fonts coming from `MidiChoices` with no path get
        // `DefaultSoundFont` instead.
        List<SoundFontChoice> fonts = [new(null, L.T("Come nelle opzioni"))];
        fonts.AddRange(MidiChoices.SoundFonts(appSettings.MidiSoundFonts)
            .Select(f => f with { Path = f.Path ?? MidiSynthOptions.DefaultSoundFont }));
        SoundFontOptions = fonts;
        EncodingOptions = MidiChoices.Encodings(L.T("Come nelle opzioni"));
        Channels = new ObservableCollection<MidiChannelViewModel>(
            Enumerable.Range(0, 16).Select(ch => new MidiChannelViewModel(ch, this)));
        player.PropertyChanged += OnPlayerChanged;
        player.MidiMixEdited += OnMixEdited;
        // Bound to the dispatcher of the constructing thread, so `Poll` runs there and can touch
        // the rows directly.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(80), DispatcherPriority.Background,
            (_, _) => Poll(), System.Windows.Threading.Dispatcher.CurrentDispatcher);
        _timer.Start();
        _ = LoadAsync();
    }

    public ObservableCollection<MidiChannelViewModel> Channels { get; }
    public IReadOnlyList<SoundFontChoice> SoundFontOptions { get; }
    public IReadOnlyList<EncodingChoice> EncodingOptions { get; }

    private async Task LoadPresetsAsync()
    {
        // The token is read, not incremented, so a song load that starts during the await makes
        // this result stale.
        int token = _loadToken;
        string path = MidiSynthOptions.Resolve(_settings.SoundFont);
        SoundFontPresets presets = await SoundFontCatalog.GetAsync(path);
        // The path check lets a later SoundFont pick win over an earlier one whose catalog
        // finished last.
        if (token != _loadToken || !HasMidi || _infos.Length == 0 || path != MidiSynthOptions.Resolve(_settings.SoundFont))
        {
            return;
        }

        _presets = presets;
        foreach (MidiChannelViewModel row in Channels)
        {
            SetOptions(row);
        }

        Poll();
    }

    /// <summary>
    /// An explicit choice in the settings overrides the channel detected from the file.
    /// </summary>
    private int? Melody => _settings.MelodyChannel ?? _autoMelody;

    private void OnPlayerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PlayerService.Current) or nameof(PlayerService.Lines))
        {
            _ = LoadAsync();
        }
    }

    private void OnMixEdited()
    {
        if (!HasMidi || _infos.Length == 0)
        {
            return;
        }

        // Only mute and solo are refreshed here; the other row values keep what they showed.
        _settings = _player.MidiMix;
        foreach (MidiChannelViewModel row in Channels)
        {
            row.Loading = true;
            row.Mute = _settings.Channels[row.Channel].Mute;
            row.Solo = _settings.Channels[row.Channel].Solo;
            row.Loading = false;
        }
    }

    /// <summary>Accende o spegne la voce guida del brano attivo.</summary>
    public void ToggleGuideVoice() => _player.ToggleGuideVoice();

    private async Task LoadAsync()
    {
        // Each call gets a new token; a call that resumes with an older token drops its result.
        int token = ++_loadToken;
        SongListItem? song = _player.Current;
        // `HasMidi` is set before the early return, so switching to a non-MIDI song also stops
        // `Poll` from updating rows.
        HasMidi = song?.IsMidi == true;
        SongText = song?.DisplayName ?? "";
        if (song is null || !song.IsMidi)
        {
            return;
        }

        // Le sillabe sincronizzate aiutano a indovinare il canale della melodia.
        List<SyltLyricItem> lyrics = _player.Lines.SelectMany(l => l.Items).ToList();
        MidiSongSettings settings = _player.MidiMix;
        (MidiChannelInfo[] Infos, int? Melody) result;
        SoundFontPresets presets;
        try
        {
            // The preset lookup is started before parsing the file, so both run at the same time.
            Task<SoundFontPresets> presetsTask = SoundFontCatalog.GetAsync(MidiSynthOptions.Resolve(settings.SoundFont));
            result = await Task.Run(() =>
            {
                MidiFile midi = MidiFile.Load(song.Path);
                return (MidiChannels.Describe(midi), MidiChannels.FindMelody(midi, lyrics));
            });
            presets = await presetsTask;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // A missing or unreadable file ends the load quietly and leaves the rows as they were.
            return;
        }

        if (token != _loadToken)
        {
            return;
        }

        _settings = settings;
        _infos = result.Infos;
        _presets = presets;
        _autoMelody = result.Melody;
        _loading = true;

        // Index 0 means automatic and indexes 1–16 map to channels 0–15. For example,
        // `MelodyChannel` 9 gives index 10, and null gives 0.
        List<string> labels = [result.Melody is int auto
            ? L.T("Automatica (canale {0})", auto + 1)
            : L.T("Automatica (non trovata)")];
        labels.AddRange(Enumerable.Range(1, 16)
            .Select(i => L.T("Canale {0}", i)));
        MelodyOptions = labels;
        MelodyIndex = _settings.MelodyChannel is int mel ? mel + 1 : 0;
        // Falls back to the first entry, the null-path one, when the stored path matches no listed
        // font.
        SoundFont = SoundFontOptions.FirstOrDefault(
            f => string.Equals(f.Path, _settings.SoundFont, StringComparison.OrdinalIgnoreCase)) ?? SoundFontOptions[0];
        Encoding = EncodingOptions.FirstOrDefault(e => e.CodePage == _settings.CodePage) ?? EncodingOptions[0];
        _loading = false;
        // Cleared so that the first poll compares against zeros rather than the previous song's
        // counters.
        Array.Clear(_lastNoteOns);

        foreach (MidiChannelViewModel row in Channels)
        {
            MidiChannelInfo info = _infos[row.Channel];
            MidiChannelMix mix = _settings.Channels[row.Channel];
            row.Loading = true;
            row.HasNotes = info.HasNotes;
            row.TrackName = info.TrackName ?? "";
            // Starts from channel index 9 as the drum channel; `Poll` later switches it if the
            // player reports otherwise.
            row.IsDrum = row.Channel == 9;
            SetOptions(row);
            row.Instrument = _presets.NameOf(info.FirstBank, info.FirstProgram, row.IsDrum);
            row.Volume = mix.Volume;
            row.Pan = mix.Pan;
            row.Reverb = mix.Reverb;
            row.Chorus = mix.Chorus;
            row.Mute = mix.Mute;
            row.Solo = mix.Solo;
            row.Octave = mix.Octave;
            row.Name = mix.Name ?? "";
            row.Loading = false;
        }

        MarkMelody();
        Poll();
    }

    // La combo di ogni canale offre gli strumenti della SoundFont (o i suoi kit
    // di batteria); "Dal file" non forza nulla.
    private void SetOptions(MidiChannelViewModel row)
    {
        // `_infos` can still be empty here, in which case bank 0 and program 0 are used for the
        // file label.
        MidiChannelInfo? info = _infos.Length > row.Channel ? _infos[row.Channel] : null;
        MidiChannelMix mix = _settings.Channels[row.Channel];
        string fileName = _presets.NameOf(info?.FirstBank ?? 0, info?.FirstProgram ?? 0, row.IsDrum);
        IReadOnlyList<MidiProgramOption> choices = row.IsDrum
            ? [.. _presets.DrumKits.Select(k =>
                new MidiProgramOption(k.Program, 0, $"{k.Program + 1} {k.Name}"))]
            : [.. _presets.Melodic.Select(
                p => new MidiProgramOption(p.Program, p.Bank,
                    p.Bank == 0 ? $"{p.Program + 1} {p.Name}" : $"{p.Program + 1}·{p.Bank} {p.Name}"))];

        // `LoadAsync` and `Poll` already raise `Loading` before calling here, so the earlier value
        // is restored instead of being cleared.
        bool wasLoading = row.Loading;
        row.Loading = true;
        // Program -1 is the entry that forces nothing; its label shows what the file itself would
        // play.
        row.Options = [
            new MidiProgramOption(-1, 0, L.T("Dal file") + " · " + fileName), .. choices];
        // Drum kit options are all built with bank 0, so the lookup for drums ignores the stored
        // bank.
        int bank = row.IsDrum ? 0 : mix.Bank;
        // Falls back from the exact bank and program, to the same program in bank 0, to the file
        // entry. For example, program 5 in bank 3 with no such preset selects program 5 in bank 0.
        row.SelectedOption = mix.Program < 0
            ? row.Options[0]
            : row.Options.FirstOrDefault(o => o.Program == mix.Program && o.Bank == bank)
              ?? row.Options.FirstOrDefault(o => o.Program == mix.Program && o.Bank == 0)
              ?? row.Options[0];
        row.Loading = wasLoading;
    }

    private void Poll()
    {
        // Nothing is updated when the player reports no channel data.
        if (!HasMidi || !_player.ReadMidiChannels(_noteOns, _programs, _banks, _drums))
        {
            return;
        }

        foreach (MidiChannelViewModel row in Channels)
        {
            int ch = row.Channel;
            // Active lasts a single tick unless the counter keeps changing between polls.
            row.Active = _noteOns[ch] != _lastNoteOns[ch];
            _lastNoteOns[ch] = _noteOns[ch];
            // When the player's drum flag differs from the row, the option list is rebuilt for the
            // other preset set.
            if (row.IsDrum != _drums[ch])
            {
                row.Loading = true;
                row.IsDrum = _drums[ch];
                SetOptions(row);
                row.Loading = false;
            }

            row.Instrument = _presets.NameOf(_banks[ch], _programs[ch], row.IsDrum);
        }
    }

    // Le sue righe si aggiornano da sole (lo stesso oggetto), quindi qui resta
    // solo il salvataggio verso il lettore.
    internal void ChannelChanged(int channel, Action<MidiChannelMix> apply)
    {
        // `apply` edits the `MidiChannelMix` held inside `_settings` in place, and then the whole
        // settings object is sent to the player.
        apply(_settings.Channels[channel]);
        Save();
    }

    private void Save() => _player.SetMidiMix(_settings);

    private void MarkMelody()
    {
        foreach (MidiChannelViewModel row in Channels)
        {
            row.IsMelody = row.Channel == Melody;
        }
    }

    private void KeepOnly(Func<int, bool> keep)
    {
        // The settings decide the new mute states, and every row's solo is cleared.
        _settings.KeepOnly(keep);
        foreach (MidiChannelViewModel row in Channels)
        {
            row.Loading = true;
            row.Mute = _settings.Channels[row.Channel].Mute;
            row.Solo = false;
            row.Loading = false;
        }

        Save();
    }

    [RelayCommand] private void All() => KeepOnly(_ => true);
    /// <summary>
    /// With no melody channel known, the comparison with null is true for every channel, so nothing
    /// gets muted.
    /// </summary>
    [RelayCommand] private void NoMelody() => KeepOnly(ch => ch != Melody);
    /// <summary>
    /// Relies on the programs and drum flags from the last poll, not on the file's first program.
    /// </summary>
    [RelayCommand] private void BassAndDrums() => KeepOnly(ch => _drums[ch] || GeneralMidi.IsBass(_programs[ch]));
    [RelayCommand] private void DrumsOnly() => KeepOnly(ch => _drums[ch]);

    [RelayCommand]
    private void Reset()
    {
        // Channel mixes go back to their defaults, while the melody choice, SoundFont and code
        // page are carried over.
        _settings = new MidiSongSettings
        {
            MelodyChannel = _settings.MelodyChannel,
            SoundFont = _settings.SoundFont,
            CodePage = _settings.CodePage
        };
        Save();
        // Reloading repopulates every row from the new settings.
        _ = LoadAsync();
    }

    public void Dispose()
    {
        // Unhooking matters because the player would otherwise keep this instance alive and keep
        // calling into it.
        _timer.Stop();
        _player.PropertyChanged -= OnPlayerChanged;
        _player.MidiMixEdited -= OnMixEdited;
    }

    partial void OnSoundFontChanged(SoundFontChoice? value)
    {
        if (!_loading && value is not null)
        {
            _settings.SoundFont = value.Path;
            Save();
            // The new path is saved first; `LoadPresetsAsync` then checks that path again before
            // it applies the presets.
            _ = LoadPresetsAsync();
        }
    }

    partial void OnEncodingChanged(EncodingChoice? value)
    {
        if (!_loading && value is not null)
        {
            _settings.CodePage = value.CodePage;
            // Saving first means the player already holds the new code page when the lyrics are
            // reloaded.
            Save();
            _player.ReloadLyrics();
        }
    }

    partial void OnMelodyIndexChanged(int value)
    {
        if (_loading)
        {
            return;
        }

        // Index 0 stores null (automatic), and index n stores channel n-1.
        _settings.MelodyChannel = value <= 0 ? null : value - 1;
        MarkMelody();
        Save();
    }
}

// Numero visibile del canale: parte da 1, non dall'indice (0-15).
public sealed partial class MidiStripChannel(int channel) : ObservableObject
{
    /// <summary>
    /// The channel is fixed at construction; only `Active` and `Muted` raise change notifications.
    /// </summary>
    public int Channel { get; } = channel;
    public string Number => (Channel + 1).ToString();
    [ObservableProperty] private bool _active;
    [ObservableProperty] private bool _muted;
}
