/*
 * Holds the backing fields for the device, metronome, voice, appearance and MIDI settings of this
 * view model. The CommunityToolkit source generator turns each [ObservableProperty] field into a
 * public property that raises PropertyChanged when its value changes. The initialisers are the
 * values the settings have until something else assigns them. Some fields also notify dependent
 * property names or a command, so bindings to those members refresh when the field changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.App.Localization;
using ZALNEVIK.Audio;
using Microsoft.Win32;
using NAudio.Wave;
using Forms = System.Windows.Forms;

namespace ZALNEVIK.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The generator drops the underscore and capitalises the first letter, so this field backs the
    /// property SelectedDevice.
    /// </summary>
    [ObservableProperty]
    private DeviceChoice _selectedDevice = DeviceChoice.WasapiDefault;

    [ObservableProperty]
    private DeviceChoice _selectedMetronomeDevice = DeviceChoice.None;

    [ObservableProperty]
    private MetronomeSoundChoice _selectedMetronomeSound = MetronomeSoundChoice.Cowbell;

    [ObservableProperty]
    private CountInChoice _selectedCountIn = CountInChoice.Off;

    [ObservableProperty]
    private int _metronomeVolume = 80;

    [ObservableProperty]
    private bool _metronomeAccent = true;

    /// <summary>
    /// Starts at zero, the int default, unlike most other numeric settings here.
    /// </summary>
    [ObservableProperty]
    private int _metronomeDelayMs;

    [ObservableProperty]
    private DeviceChoice _selectedPreviewDevice = DeviceChoice.None;

    [ObservableProperty]
    private LanguageChoice _selectedLanguage = LanguageChoice.System;

    /// <summary>
    /// Setting the voice input also raises a change for CanChooseVoiceChannel, so bindings that
    /// read it are re-queried.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChooseVoiceChannel))]
    private DeviceChoice _selectedVoiceInput = DeviceChoice.None;

    [ObservableProperty]
    private ChannelChoice _selectedVoiceChannel = ChannelChoice.AllChannels;

    [ObservableProperty]
    private VoiceOutputChoice _selectedVoiceOutput = VoiceOutputChoice.WasapiDefault;

    [ObservableProperty]
    private int _voiceBufferMs = 30;

    [ObservableProperty]
    private ThemeChoice _selectedTheme = ThemeChoice.Dark;

    [ObservableProperty]
    private UiScaleChoice _selectedUiScale = UiScaleChoice.Percent100;

    /// <summary>
    /// Each new selection makes RemoveSoundFontCommand re-check whether it can execute, so a
    /// control bound to it updates its enabled state.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RemoveSoundFontCommand))]
    private SoundFontChoice _selectedSoundFont = SoundFontChoice.Default;

    [ObservableProperty]
    private int _midiGainDb;

    [ObservableProperty]
    private bool _midiReverb;

    [ObservableProperty]
    private int _midiReverbPercent = 40;

    [ObservableProperty]
    private bool _midiChorus;

    [ObservableProperty]
    private int _midiChorusPercent = 30;

    [ObservableProperty]
    private int _midiPolyphony = 64;

    [ObservableProperty]
    private bool _midiGuideAlwaysOff;

    [ObservableProperty]
    private bool _midiChannelStrip;

    [ObservableProperty]
    private EncodingChoice _selectedMidiEncoding = EncodingChoice.Utf8;

    /// <summary>
    /// Changing the output name also notifies UsesMidiPort.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsesMidiPort))]
    private string _midiOutput = InternalMidi.DeviceName;

    [ObservableProperty]
    private int _midiOutputDelayMs = 300;

    /// <summary>
    /// Changing the input name also notifies UsesKeyboard.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsesKeyboard))]
    private string _midiInput = InternalMidi.DeviceName;

    [ObservableProperty]
    private string _midiInputProgram = InternalMidi.DefaultProgram;

    [ObservableProperty]
    private int _midiInputVolume = 80;

    [ObservableProperty]
    private bool _midiInputFollowsPitch = true;

    [ObservableProperty]
    private bool _midiInputThru;

    [ObservableProperty]
    private int _audioLatencyMs = 70;
}
