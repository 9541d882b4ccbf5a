namespace ZALNEVIK.Core.Midi;

/// <summary>
/// What makes each MetronomeSound: the percussion notes for an ordinary beat and for the
/// downbeat, and how hard they hit.
/// </summary>
public static class MetronomeSounds
{
    /// <summary>
    /// MIDI velocities range 0–127; the accent uses the maximum.
    /// </summary>
    public const int NormalVelocity = 90;
    public const int AccentVelocity = 127;

    /// <returns>Note for an ordinary beat and the one that marks the downbeat (claves: 75 and 75).</returns>
    public static (int Normal, int Accent) Notes(MetronomeSound sound) => sound switch
    {
        MetronomeSound.Claves => (75, 75),
        MetronomeSound.WoodBlock => (77, 76),
        MetronomeSound.SideStick => (37, 37),
        MetronomeSound.Cowbell => (56, 56),
        MetronomeSound.Bongo => (61, 60),
        MetronomeSound.HiHat => (42, 42),
        _ => (33, 34),  //  Metronome Click and Metronome Bell
    };
}
