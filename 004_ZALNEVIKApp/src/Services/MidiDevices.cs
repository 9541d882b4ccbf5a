using System.ComponentModel;
using System.Windows.Threading;
using ZALNEVIK.Audio.Midi;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Services;

/// <summary>
/// The MIDI devices the settings name: the external output port the karaoke's MIDI songs go to
/// (instead of the internal synth), and the keyboard played live over them. A port or keyboard
/// plugged in later, or changed in the options, is picked up within a few seconds.
/// </summary>
public sealed class MidiDevices : IDisposable
{
    private readonly PlayerService _player;
    private readonly Func<AppSettings> _settings;
    private readonly DispatcherTimer _timer;
    private MidiKeyboard? _keyboard;
    private string? _synthConfig;

    public MidiDevices(PlayerService player, Func<AppSettings> settings)
    {
        _player = player;
        _settings = settings;
        player.EngineReplaced += OnEngineReplaced;
        player.PropertyChanged += OnPlayerChanged;
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background, (_, _) => Apply(),
            Dispatcher.CurrentDispatcher);
        _timer.Start();
        Apply();
    }

    /// <summary>Brings the port, the keyboard and the synth options in line with the settings.</summary>
    private void Apply()
    {
        var s = _settings();
        // The synth options (SoundFont, levels, the port's delay) reach the decks when they change.
        var synth = string.Join("|", s.MidiSoundFont, s.MidiGainDb, s.MidiPolyphony, s.MidiReverb,
            s.MidiReverbPercent, s.MidiChorus, s.MidiChorusPercent, s.MidiOutputDelayMs);
        if (synth != _synthConfig)
        {
            _synthConfig = synth;
            MidiSynthOptions.Apply(s);
            _player.Engine.RefreshMidiOptions();
        }
        // No port named means the internal synth; a port that is missing is tried again later.
        MidiPort.Select(s.MidiOutputDevice ?? "");

        var input = s.MidiInputDevice ?? "";
        if (_keyboard is { } open && open.Name != input)
        {
            _keyboard = null;
            open.Dispose();
        }
        if (_keyboard is null && input.Length > 0 && MidiKeyboard.Open(input) is { } keyboard)
        {
            try { keyboard.Attach(_player.Engine); }
            catch
            {
                // Without its synth the keyboard cannot sound: it is let go and tried again later.
                keyboard.Dispose();
                return;
            }
            _keyboard = keyboard;
        }
        if (_keyboard is { } k)
        {
            k.Program = s.MidiInputProgram;
            k.Volume = Math.Clamp(s.MidiInputVolumePercent, 0, 100) / 100f;
            k.Thru = s.MidiInputThru;
            k.Transpose = s.MidiInputFollowsPitch ? _player.Pitch : 0;
        }
    }

    private void OnEngineReplaced()
    {
        // The keyboard sounds through the bus of the engine in use.
        try { _keyboard?.Attach(_player.Engine); }
        catch (Exception ex) { App.Log(ex); }
    }

    private void OnPlayerChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The keyboard plays in the song's key when asked to.
        if (e.PropertyName == nameof(PlayerService.Pitch) && _keyboard is { } k && _settings().MidiInputFollowsPitch)
            k.Transpose = _player.Pitch;
    }

    public void Dispose()
    {
        _timer.Stop();
        _player.EngineReplaced -= OnEngineReplaced;
        _player.PropertyChanged -= OnPlayerChanged;
        _keyboard?.Dispose();
        _keyboard = null;
        MidiPort.Select("");
    }
}
