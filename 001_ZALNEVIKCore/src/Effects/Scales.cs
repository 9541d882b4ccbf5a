namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Scales as 12-bit masks, one bit per pitch class (bit 0 = C). Auto-Tune snaps to them and the
/// harmonizer builds its voices on them.
/// </summary>
public static class Scales
{
    public const string Chromatic = "chromatic";
    /// <summary>The user's own notes, <see cref="AutoTuneSettings.CustomNotes"/>.</summary>
    public const string Custom = "custom";

    /// <summary>Each scale's notes from its tonic, bit 0 = tonic.</summary>
    static readonly Dictionary<string, int> Patterns = new()
    {
        [Chromatic] = 0xFFF,
        ["major"] = Bits(0, 2, 4, 5, 7, 9, 11),
        ["minor"] = Bits(0, 2, 3, 5, 7, 8, 10),
        ["harmonic-minor"] = Bits(0, 2, 3, 5, 7, 8, 11),
        ["pentatonic-major"] = Bits(0, 2, 4, 7, 9),
        ["pentatonic-minor"] = Bits(0, 3, 5, 7, 10),
        ["blues"] = Bits(0, 3, 5, 6, 7, 10),
    };

    /// <summary>The names Normalize accepts, chromatic first.</summary>
    public static readonly IReadOnlyList<string> All = [.. Patterns.Keys, Custom];

    public static int Mod12(int n) => (n % 12 + 12) % 12;

    /// <summary>
    /// The pitch classes of a scale on a key. An unknown name, or a custom scale with no notes,
    /// gives chromatic (0xFFF).
    /// </summary>
    public static int Mask(string scale, int key, int customNotes)
    {
        int notes = scale == Custom ? customNotes & 0xFFF
            : scale != null && Patterns.TryGetValue(scale, out int p) ? p : 0xFFF;
        return notes == 0 ? 0xFFF : Rotate(notes, key);
    }

    /// <summary>Moves every note of the mask up by the semitones (down when negative).</summary>
    public static int Rotate(int mask, int semitones)
    {
        int s = Mod12(semitones);
        mask &= 0xFFF;
        return ((mask << s) | (mask >> (12 - s))) & 0xFFF;
    }

    public static bool Contains(int mask, int midiNote) => (mask >> Mod12(midiNote) & 1) != 0;

    /// <summary>
    /// The scale note nearest to a fractional MIDI pitch; on an exact tie the lower one. An empty
    /// mask gives the nearest semitone.
    /// </summary>
    public static int Nearest(double midi, int mask)
    {
        if ((mask & 0xFFF) == 0) return (int)Math.Round(midi);
        int below = (int)Math.Floor(midi), above = below + 1;
        while (!Contains(mask, below)) below--;
        while (!Contains(mask, above)) above++;
        return above - midi < midi - below ? above : below;
    }

    /// <summary>
    /// A harmony note for the lead: the target (lead plus the interval) when it is in the scale,
    /// else the next scale note toward the lead, so a major third over a note whose third is minor
    /// becomes the minor third. When that would land on the lead itself, the next scale note away
    /// from it.
    /// </summary>
    public static int Harmony(int target, int lead, int mask)
    {
        if ((mask & 0xFFF) == 0 || Contains(mask, target)) return target;
        int toward = Math.Sign(lead - target), away = toward == 0 ? 1 : -toward;
        for (int n = target + toward; n != lead; n += toward)
            if (Contains(mask, n)) return n;
        int note = target + away;
        while (!Contains(mask, note)) note += away;
        return note;
    }

    static int Bits(params int[] notes) => notes.Aggregate(0, (m, n) => m | 1 << n);
}
