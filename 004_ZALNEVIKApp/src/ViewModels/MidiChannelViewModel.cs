using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.App.ViewModels;

/// <summary>One MIDI channel as controlled from the channel mixer — instrument, pan / volume,
/// effects, octave and mute / solo. Edits are passed to <see cref="MidiMixerViewModel" />
/// as a (channel, change) pair.</summary>
public sealed partial class MidiChannelViewModel : ObservableObject {
    /// <summary>
    /// Volume starts at 100 and the other levels at 0; these initial field writes bypass the change
    /// hooks and never reach the owner.
    /// </summary>
    public MidiChannelViewModel(int channel, MidiMixerViewModel owner) {
        _owner      = owner;
        Channel     = channel;
        _trackName  = "";
        _instrument = "";
        _options    = Array.Empty<MidiProgramOption>();
        _volume     = 100;
        _name       = "";
    }

    private MidiMixerViewModel _owner;

    // ── Identity / file content ──────────────────────────────
    /// <summary>MIDI channel index (定).</summary>
    public int    Channel { get; }
    /// <summary>One-based channel number for display (定, derived).</summary>
    public string Number  => (Channel + 1).ToString();
    /// <summary>
    /// Set from the loaded file; has no change hook, so it is never passed to the owner.
    /// </summary>
    [ObservableProperty]
    private bool _hasNotes;

    /// <summary>The song track's own name — empty when the file doesn't say (可変).</summary>
    [ObservableProperty]
    private string _trackName;

    /// <summary>Drum kit on this channel (可変).</summary>
    [ObservableProperty]
    private bool _isDrum;

    /// <summary>This song plays its tune on this channel (可変).</summary>
    [ObservableProperty]
    private bool _isMelody;

    /// <summary>Whether this channel is currently active (可変).</summary>
    [ObservableProperty]
    private bool _active;

    /// <summary>Friendly name of the program currently assigned.</summary>
    [ObservableProperty]
    private string _instrument;

    /// <summary>The song track's name, else the assigned instrument — what to tell channels apart at a glance? (定, derived)</summary>
    public string FileTitle => (TrackName.Length > 0) ? TrackName : Instrument;

    /// <summary>Selectable instrument list.</summary>
    [ObservableProperty]
    private IReadOnlyList<MidiProgramOption> _options;

    // ── Editable controls ────────────────────────────────────
    /// <summary>Assigned program; choosing one sets the channel's program and bank.</summary>
    [ObservableProperty]
    private MidiProgramOption _selectedOption;
    /// <summary>Channel volume.</summary>
    [ObservableProperty]
    private int _volume;
    /// <summary>
    /// Negative is left, positive right and 0 centre, as shown by PanText.
    /// </summary>
    [ObservableProperty]
    private int _pan;
    [ObservableProperty]
    private int _reverb;
    [ObservableProperty]
    private int _chorus;
    [ObservableProperty]
    private bool _mute;
    [ObservableProperty]
    private bool _solo;
    /// <summary>
    /// Kept in −2…+2 when changed through the octave commands.
    /// </summary>
    [ObservableProperty]
    private int _octave;
    [RelayCommand]
    private void OctaveUp() => SetOctave(Octave + 1);
    [RelayCommand]
    private void OctaveDown() => SetOctave(Octave - 1);
    [RelayCommand]
    private void OctaveReset() => SetOctave(0);

    /// <summary>Transpose display with a leading +, e.g. <c>-1 / 0 / +1</c> — the values only, no arrow (定, derived)</summary>
    public string OctaveText => Signed(Octave);

    /// <summary>Reverb send display with a leading +, e.g. <c>-40 / 0 / +40</c> — the value only, no arrow, no unit (定, derived)</summary>
    public string ReverbText => Signed(Reverb);

    /// <summary>Chorus send display with a leading +, e.g. <c>-50 / 0 / +50</c> — the value only, no arrow, no unit (derived 定)</summary>
    public string ChorusText => Signed(Chorus);

    /// <summary>On-screen label for <see cref="P:ZALNEVIK.App.ViewModels.MidiChannelViewModel.Pan" /> with arrows — ◀ / ▶ show which
    /// way the channel sits (定的に派生)</summary>
    public string PanText => (Pan < 0) ? $"◀ {-Pan}" : (Pan > 0) ? $"{Pan} ▶" : "●";

    /// <summary>Custom label for the user's own reading; clearing it (to whitespace)
    /// removes it (可変).</summary>
    [ObservableProperty]
    private string _name;

    // ── Shared sign-label formatter for the −N/0/+N format ───────
    private static string Signed(int value) => (value != 0) ? ((value > 0) ? "+" : "") + value : "0";

    // ── Mutation funnel → MidiMixerViewModel (the only write path upward) ──────

    /// <summary>Sets the octave shift, clamped to −2…+2, and passes it on to the mixer.</summary>
    private void SetOctave(int value) {
        Octave = Math.Clamp(value, -MidiChannelMix.MaxOctave, MidiChannelMix.MaxOctave);
        // The clamped value is read back from Octave, so a request for +3 when already at +2
        // stores +2 and sends +2 again rather than +3.
        Changed(c => c.Octave = Octave);
    }

    /// <summary>
    /// While true, property changes update the view but are not passed to the owner, so setting
    /// controls from saved state does not echo edits back to the mixer.
    /// </summary>
    internal bool Loading;   // suppress re-apply while rebuilding from state
    private void Changed(Action<MidiChannelMix> apply) { if (!Loading) _owner.ChannelChanged(Channel, apply); }

    /// <summary>
    /// FileTitle has no backing field, so both of its inputs must raise its change notice or the
    /// label goes stale.
    /// </summary>
    partial void OnTrackNameChanged(string value) => OnPropertyChanged(nameof(FileTitle));

    partial void OnInstrumentChanged(string value) => OnPropertyChanged(nameof(FileTitle));

    partial void OnSelectedOptionChanged(MidiProgramOption value) {
        Changed(c => {
            // A null option maps to program -1; bank is taken from the option only when its
            // program is non-negative, otherwise it is reset to 0.
            c.Program = value?.Program ?? -1;
            c.Bank    = (value != null && value.Program >= 0) ? value.Bank : 0;
        });
    }

    partial void OnVolumeChanged(int value) => Changed(c => c.Volume = value);

    partial void OnPanChanged(int value) {
        // PanText is derived, so the label is refreshed before the change is passed upward.
        OnPropertyChanged(nameof(PanText));
        Changed(c => c.Pan = value);
    }

    partial void OnReverbChanged(int value) {
        OnPropertyChanged(nameof(ReverbText));
        Changed(c => c.Reverb = value);
    }

    partial void OnChorusChanged(int value) {
        OnPropertyChanged(nameof(ChorusText));
        Changed(c => c.Chorus = value);
    }

    partial void OnMuteChanged(bool value) => Changed(c => c.Mute = value);

    partial void OnSoloChanged(bool value) => Changed(c => c.Solo = value);

    /// <summary>
    /// The octave edit reaches the owner through SetOctave, not here, so direct assignments to
    /// Octave only refresh the label.
    /// </summary>
    partial void OnOctaveChanged(int value) => OnPropertyChanged(nameof(OctaveText));

    partial void OnNameChanged(string value) {
        Changed(c => {
            // Trimming runs inside the callback, so it is skipped entirely while Loading; "  "
            // becomes null, and " Alto " becomes "Alto".
            string trimmed = value.Trim();
            c.Name = (trimmed.Length > 0) ? trimmed : null;
        });
    }
}
