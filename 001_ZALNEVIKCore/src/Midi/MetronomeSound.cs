namespace ZALNEVIK.Core.Midi;

/// <summary>The metronome's sound; the notes of each are in <see cref="MetronomeSounds.Notes"/>.</summary>
public enum MetronomeSound
{
    /// <summary>General MIDI Metronome Click, with Metronome Bell on the downbeat.</summary>
    Click,
    Claves,
    WoodBlock,
    SideStick,
    Cowbell,
    Bongo,
    HiHat,
}
