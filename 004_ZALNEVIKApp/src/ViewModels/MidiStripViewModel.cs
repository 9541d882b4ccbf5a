/*
 * Shows a strip of pills for the MIDI channels of the current song, each blinking while it plays
 * and showing whether it is muted. When the current song changes, the file is parsed in the
 * background and a pill is built for each channel that has notes. Visibility depends on a setting,
 * the song being MIDI and there being at least one pill. A dispatcher timer runs only while the
 * strip is visible. On each tick it compares the player's per-channel note-on counters with the
 * values from the previous tick.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.ViewModels;

/// <summary>Pásik kanálov na MIDI hlasy: Zobraziť/Ukryť, pilulky s živým
/// blikom a klikom = stlmiť. Polí sa ~12×/s, keď je panel viditeľný;
/// ináč stojí svoj tikot.</summary>
public sealed partial class MidiStripViewModel : ObservableObject
{
    private readonly PlayerService _player;
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Every load increments this; a load whose token no longer matches after parsing drops its
    /// result, so only the newest song fills the strip.
    /// </summary>
    private int _loadToken;

    [ObservableProperty]
    private bool isVisible;

    // Polia, ktoré pri každom tiku plní prehrávač.
    private readonly int[] _noteOns = new int[16];
    private readonly int[] _lastNoteOns = new int[16];
    private readonly int[] _programs = new int[16];
    private readonly int[] _banks = new int[16];
    private readonly bool[] _drums = new bool[16];

    [ObservableProperty]
    private IReadOnlyList<MidiStripChannel> channels = [];

    public MidiStripViewModel(PlayerService player, AppSettings settings)
    {
        _player = player;
        _settings = settings;
        // 80 ms gives about 12 ticks per second, and the timer is bound to the dispatcher of the
        // thread that builds this view model.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(80),
            DispatcherPriority.Background,
            (_, _) => Poll(),
            Dispatcher.CurrentDispatcher);
        player.PropertyChanged += OnPlayerChanged;
        player.MidiMixChanged += ReadMutes;
        // Not awaited; the result arrives later through Channels.
        LoadAsync();
    }

    /// <summary>Spúšťa Nastavenia po uložení (AppSettings je pôvodcom).</summary>
    public void SettingsApplied() => Refresh();

    private void OnPlayerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PlayerService.Current)) LoadAsync();
    }

    private async Task LoadAsync()
    {
        int token = ++_loadToken;
        SongListItem? song = _player.Current;
        // Clearing the pills and calling Refresh first hides the strip and stops the timer while
        // the new file is parsed.
        Channels = [];
        Refresh();
        if (song is not { IsMidi: true })
        {
            return;
        }

        MidiChannelInfo[] infos;
        try
        {
            // Parsing runs on the thread pool; read, format or access errors leave the strip empty
            // and hidden.
            infos = await Task.Run(() => MidiChannels.Describe(MidiFile.Load(song.Path)));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return; // súbor sa nedá prečítať: bez pásika
        }

        if (token != _loadToken)
        {
            return; // medzitým iná skladba
        }

        // Only channels that contain notes get a pill; the length check covers a description with
        // fewer than 16 entries.
        Channels = Enumerable.Range(0, 16)
            .Where(ch => ch < infos.Length && infos[ch].HasNotes)
            .Select(ch => new MidiStripChannel(ch))
            .ToArray();
        // After this reset, any channel whose counter is already nonzero blinks on the first tick.
        Array.Clear(_lastNoteOns);
        ReadMutes();
        Refresh();
    }

    private void Refresh()
    {
        // All three conditions must hold; the timer runs only while this is true.
        IsVisible = _settings.MidiChannelStrip
            && _player.Current is { IsMidi: true }
            && Channels.Count > 0;
        if (IsVisible)
        {
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    private void ReadMutes()
    {
        if (Channels.Count == 0)
        {
            return;
        }

        MidiSongSettings mix = _player.MidiMix;
        foreach (MidiStripChannel channel in Channels)
        {
            channel.Muted = !mix.IsAudible(channel.Channel);
        }
    }

    private void Poll()
    {
        // When the player supplies no data, every pill keeps its previous Active state.
        if (!_player.ReadMidiChannels(_noteOns, _programs, _banks, _drums))
        {
            return; // prehrávač práve nedodáva údaje kanálov
        }

        foreach (MidiStripChannel channel in Channels)
        {
            // A pill blinks when its counter changed since the last tick: 12 then 14 sets Active,
            // 14 then 14 clears it.
            channel.Active = _noteOns[channel.Channel] != _lastNoteOns[channel.Channel];
            _lastNoteOns[channel.Channel] = _noteOns[channel.Channel];
        }
    }
}
