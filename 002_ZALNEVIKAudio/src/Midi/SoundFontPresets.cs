namespace ZALNEVIK.Audio.Midi;

/// <summary>Un preset del SoundFont: banco, programma e nome.</summary>
public sealed record SoundFontPreset(int Bank, int Program, string Name);

/// <summary>
/// I preset di un SoundFont divisi in strumenti e kit di batteria (banco 128), con il nome da
/// mostrare per un canale.
/// </summary>
public sealed class SoundFontPresets
{
    private const int DrumBank = 128;

    private readonly Dictionary<(int Bank, int Program), string> _names = [];

    public SoundFontPresets(IEnumerable<SoundFontPreset> presets)
    {
        var all = presets.OrderBy(p => p.Bank).ThenBy(p => p.Program).ToList();
        foreach (var p in all) _names.TryAdd((p.Bank, p.Program), p.Name);
        Melodic = all.Where(p => p.Bank != DrumBank).ToList();
        DrumKits = all.Where(p => p.Bank == DrumBank).ToList();
    }

    public IReadOnlyList<SoundFontPreset> Melodic { get; }
    public IReadOnlyList<SoundFontPreset> DrumKits { get; }

    /// <summary>
    /// Il nome del preset che suona sul canale. Come fa il synth, un banco che il SoundFont non ha
    /// ripiega sul banco 0 (sul kit 0 per la batteria); infine il nome General MIDI.
    /// </summary>
    public string NameOf(int bank, int program, bool isDrum)
    {
        if (isDrum)
            return _names.GetValueOrDefault((DrumBank, program))
                ?? _names.GetValueOrDefault((DrumBank, 0))
                ?? GeneralMidiOnly.DrumKits[0].Name;
        return _names.GetValueOrDefault((bank, program))
            ?? _names.GetValueOrDefault((0, program))
            ?? GeneralMidiNames[Math.Clamp(program, 0, 127)];
    }

    // Dichiarati prima di GeneralMidiOnly, che li legge nell'inizializzazione statica.
    private static readonly string[] GeneralMidiNames =
    [
        "Acoustic Grand Piano", "Bright Acoustic Piano", "Electric Grand Piano", "Honky-tonk Piano",
        "Electric Piano 1", "Electric Piano 2", "Harpsichord", "Clavinet",
        "Celesta", "Glockenspiel", "Music Box", "Vibraphone", "Marimba", "Xylophone", "Tubular Bells", "Dulcimer",
        "Drawbar Organ", "Percussive Organ", "Rock Organ", "Church Organ", "Reed Organ", "Accordion", "Harmonica", "Tango Accordion",
        "Acoustic Guitar (nylon)", "Acoustic Guitar (steel)", "Electric Guitar (jazz)", "Electric Guitar (clean)",
        "Electric Guitar (muted)", "Overdriven Guitar", "Distortion Guitar", "Guitar Harmonics",
        "Acoustic Bass", "Electric Bass (finger)", "Electric Bass (pick)", "Fretless Bass",
        "Slap Bass 1", "Slap Bass 2", "Synth Bass 1", "Synth Bass 2",
        "Violin", "Viola", "Cello", "Contrabass", "Tremolo Strings", "Pizzicato Strings", "Orchestral Harp", "Timpani",
        "String Ensemble 1", "String Ensemble 2", "Synth Strings 1", "Synth Strings 2",
        "Choir Aahs", "Voice Oohs", "Synth Voice", "Orchestra Hit",
        "Trumpet", "Trombone", "Tuba", "Muted Trumpet", "French Horn", "Brass Section", "Synth Brass 1", "Synth Brass 2",
        "Soprano Sax", "Alto Sax", "Tenor Sax", "Baritone Sax", "Oboe", "English Horn", "Bassoon", "Clarinet",
        "Piccolo", "Flute", "Recorder", "Pan Flute", "Blown Bottle", "Shakuhachi", "Whistle", "Ocarina",
        "Lead 1 (square)", "Lead 2 (sawtooth)", "Lead 3 (calliope)", "Lead 4 (chiff)",
        "Lead 5 (charang)", "Lead 6 (voice)", "Lead 7 (fifths)", "Lead 8 (bass + lead)",
        "Pad 1 (new age)", "Pad 2 (warm)", "Pad 3 (polysynth)", "Pad 4 (choir)",
        "Pad 5 (bowed)", "Pad 6 (metallic)", "Pad 7 (halo)", "Pad 8 (sweep)",
        "FX 1 (rain)", "FX 2 (soundtrack)", "FX 3 (crystal)", "FX 4 (atmosphere)",
        "FX 5 (brightness)", "FX 6 (goblins)", "FX 7 (echoes)", "FX 8 (sci-fi)",
        "Sitar", "Banjo", "Shamisen", "Koto", "Kalimba", "Bagpipe", "Fiddle", "Shanai",
        "Tinkle Bell", "Agogo", "Steel Drums", "Woodblock", "Taiko Drum", "Melodic Tom", "Synth Drum", "Reverse Cymbal",
        "Guitar Fret Noise", "Breath Noise", "Seashore", "Bird Tweet", "Telephone Ring", "Helicopter", "Applause", "Gunshot",
    ];

    /// <summary>I 128 strumenti General MIDI e il kit standard: quando il SoundFont o la libreria mancano.</summary>
    public static SoundFontPresets GeneralMidiOnly { get; } = new(
        GeneralMidiNames.Select((name, program) => new SoundFontPreset(0, program, name))
            .Append(new SoundFontPreset(DrumBank, 0, "Standard")));
}
