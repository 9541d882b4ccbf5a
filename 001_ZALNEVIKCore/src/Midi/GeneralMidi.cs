namespace ZALNEVIK.Core.Midi;

/// <summary>Facts of the General MIDI program table.</summary>
public static class GeneralMidi
{
    /// <summary>Programs 33 to 40 (0-based 32 to 39) are the basses.</summary>
    public static bool IsBass(int program) => program is >= 32 and <= 39;
}
