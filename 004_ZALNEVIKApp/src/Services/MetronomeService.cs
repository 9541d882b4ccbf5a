using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Services;

/// <summary>
/// The click on its own output (the metronome's device, else the preview's), in step with the
/// MIDI song the player follows. On or off is kept in the settings (MetronomeOn); the device and
/// the sound follow the settings as they change.
/// </summary>
public sealed partial class MetronomeService : ObservableObject, IDisposable
{
    /// <summary>A test plays four beats half a second apart; its output is let go after this long.</summary>
    private static readonly TimeSpan TestLength = TimeSpan.FromSeconds(3);

    private readonly Dispatcher _ui;
    private readonly PlayerService _player;
    private readonly Func<AppSettings> _settings;
    private readonly Action _save;
    private readonly DispatcherTimer _timer;
    private Metronome? _metronome;
    private string? _config;
    private Deck? _deck;
    private IReadOnlyList<Beat>? _countIn;
    private Metronome? _test;

    [ObservableProperty] private string? _problem;
    [ObservableProperty] private string? _warning;

    public MetronomeService(Dispatcher ui, PlayerService player, Func<AppSettings> settings, Action save)
    {
        _ui = ui;
        _player = player;
        _settings = settings;
        _save = save;
        player.EngineReplaced += OnEngineReplaced;
        // The output clocks are read with every frame of the picture, so the clicks know when they
        // are heard.
        player.Clock.Tick += OnTick;
        // Settings changed in the options, or a device that came back, are picked up here.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => Apply(), ui);
        _timer.Start();
        Apply();
    }

    public bool IsOn
    {
        get => _settings().MetronomeOn;
        set
        {
            if (_settings().MetronomeOn == value) return;
            _settings().MetronomeOn = value;
            _save();
            OnPropertyChanged();
            Apply();
        }
    }

    /// <summary>The click's output is open.</summary>
    public bool IsRunning => _metronome is not null;

    /// <summary>
    /// The device the click goes to: its own, else the preview's; null for the system's default.
    /// </summary>
    public static string? DeviceIdOf(string? metronomeDevice, string? previewDevice) =>
        !string.IsNullOrEmpty(metronomeDevice) ? metronomeDevice
        : !string.IsNullOrEmpty(previewDevice) ? previewDevice
        : null;

    /// <summary>Follows the beat of <paramref name="deck"/>, counting in first when beats are given; null stops the clicks.</summary>
    public void Follow(Deck? deck, IReadOnlyList<Beat>? countIn = null)
    {
        _deck = deck;
        _countIn = countIn;
        _metronome?.Follow(deck, countIn);
    }

    /// <summary>
    /// Four test beats on <paramref name="deviceId"/>, with the sound and volume given; the error
    /// to show, or null.
    /// </summary>
    public string? Test(string? deviceId, MetronomeSound sound, int volumePercent, bool accent)
    {
        _test?.Dispose();
        _test = null;
        try
        {
            var test = new Metronome(_player.Engine, deviceId, _settings().AudioLatencyMs);
            Configure(test, sound, volumePercent, accent);
            test.Test();
            _test = test;
            new DispatcherTimer(TestLength, DispatcherPriority.Background, (t, _) =>
            {
                ((DispatcherTimer)t!).Stop();
                if (!ReferenceEquals(_test, test)) return;
                _test = null;
                test.Dispose();
            }, _ui).Start();
            return null;
        }
        catch (Exception ex)
        {
            return Describe(ex);
        }
    }

    /// <summary>Opens, closes or reopens the click as the settings ask, and passes on its sound and level.</summary>
    private void Apply()
    {
        var s = _settings();
        if (!s.MetronomeOn)
        {
            Close();
            Problem = null;
            Warning = null;
            return;
        }
        var device = DeviceIdOf(s.MetronomeDeviceId, s.PreviewDeviceId);
        // Only the device and the latency need a reopen; the rest is set on the running click.
        var config = $"{device}|{s.AudioLatencyMs}";
        if (_metronome is null || config != _config)
        {
            Close();
            Open(device, config);
        }
        if (_metronome is { } m)
        {
            Configure(m, s.MetronomeSound, s.MetronomeVolumePercent, s.MetronomeAccent);
            m.DelayMs = s.MetronomeDelayMs;
            m.OutputDelayMs = s.OutputDelayFor(m.DeviceId);
        }
    }

    private void Open(string? device, string config)
    {
        try
        {
            var m = new Metronome(_player.Engine, device, _settings().AudioLatencyMs);
            // A stop comes from the audio thread, and only the metronome still in use is closed by it.
            m.Stopped += ex => _ui.BeginInvoke(() =>
            {
                if (!ReferenceEquals(_metronome, m)) return;
                Close();
                Problem = L.T("L'uscita del metronomo si è fermata: {0}", ex?.Message ?? "");
            });
            m.Follow(_deck, _countIn);
            _metronome = m;
            _config = config;
            Problem = null;
            // On the karaoke's own device the room hears the click as well.
            Warning = m.DeviceId == _player.Engine.DeviceId
                ? L.T("Il metronomo esce dallo stesso dispositivo del karaoke: lo sentirà anche la sala. Scegli un'altra uscita nelle opzioni.")
                : null;
        }
        catch (Exception ex)
        {
            Problem = Describe(ex);
            Warning = null;
        }
        OnPropertyChanged(nameof(IsRunning));
    }

    private void Close()
    {
        if (_metronome is not { } m) return;
        _metronome = null;
        _config = null;
        m.Dispose();
        OnPropertyChanged(nameof(IsRunning));
    }

    private static void Configure(Metronome m, MetronomeSound sound, int volumePercent, bool accent)
    {
        m.Sound = sound;
        m.Volume = Math.Clamp(volumePercent, 0, AppSettings.MaxMetronomeVolumePercent) / 100f;
        m.Accent = accent;
    }

    private static string Describe(Exception ex) => ex is DeviceMissingException
        ? L.T("L'uscita del metronomo scelta nelle opzioni non è collegata.")
        : L.T("Il metronomo non si apre: {0}", ex.Message);

    private void OnTick(long _)
    {
        _metronome?.Poll();
        _test?.Poll();
    }

    private void OnEngineReplaced()
    {
        // The click is timed on the karaoke's engine: a new engine needs a new click, on the deck
        // the player now follows.
        if (_deck is not null) _deck = _player.MidiDeck;
        _countIn = null;
        Close();
        Apply();
    }

    public void Dispose()
    {
        _timer.Stop();
        _player.EngineReplaced -= OnEngineReplaced;
        _player.Clock.Tick -= OnTick;
        _test?.Dispose();
        _test = null;
        Close();
    }
}
