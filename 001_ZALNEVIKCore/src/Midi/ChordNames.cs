/*
 * Converts between pitch classes and written chord symbols in both directions. Note spells one
 * pitch class, and Name builds a full symbol from it plus the quality suffix and an optional slash
 * bass. Flats picks a sharp or flat spelling for a whole piece, and its result can be passed as
 * the flats argument of Note and Name. Parse reads a symbol back into a Chord by splitting off a
 * slash bass, trying each possible root reading, and accepting the first one whose remaining text
 * names a quality.
 */
namespace ZALNEVIK.Core.Midi;

/// <summary>Chord symbols: letters (C, C#/Db…) or solfège (Do, Do#/Reb…). No libraries.</summary>
public static class ChordNames
{
    private static readonly string[] DoReMiSharps = ["Do", "Do#", "Re", "Re#", "Mi", "Fa", "Fa#", "Sol", "Sol#", "La", "La#", "Si"];
    private static readonly string[] DoReMiFlats = ["Do", "Reb", "Re", "Mib", "Mi", "Fa", "Solb", "Sol", "Lab", "La", "Sib", "Si"];
    private static readonly string[] DoReMiMixed = ["Do", "Do#", "Re", "Mib", "Mi", "Fa", "Fa#", "Sol", "Lab", "La", "Sib", "Si"];
    private static readonly string[] LetterSharps = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];
    private static readonly string[] LetterFlats = ["C", "Db", "D", "Eb", "E", "F", "Gb", "G", "Ab", "A", "Bb", "B"];
    private static readonly string[] LetterMixed = ["C", "C#", "D", "Eb", "E", "F", "F#", "G", "Ab", "A", "Bb", "B"];

    /// <summary>The spelling of a pitch class. flats: null=automatic, true=flats, false=sharps.</summary>
    public static string Note(int pitchClass, string notation, bool? flats)
    {
        var pc = Mod12(pitchClass);
        // Any notation other than "DoReMi", German included, takes the letter tables; German only
        // renames two of their results below.
        var names = notation == "DoReMi"
            ? flats is null ? DoReMiMixed : flats.Value ? DoReMiFlats : DoReMiSharps
            : flats is null ? LetterMixed : flats.Value ? LetterFlats : LetterSharps;
        // The mixed tables spell C#, F# with sharps and Eb, Ab, Bb with flats, e.g. pitch class 10
        // gives "Bb", or "B" in German.
        var name = names[pc];
        // German uses H for B and B for Bb.
        return notation == "German" ? name switch { "B" => "H", "Bb" => "B", _ => name } : name;
    }

    /// <summary>The full name of a chord: root, quality, and slash bass if present.</summary>
    public static string Name(Chord chord, string notation, int transpose = 0, bool? flats = null)
    {
        var name = Note(chord.Root + transpose, notation, flats) + ChordQualities.Suffix(chord.Quality);
        // A negative Bass means no bass; a bass equal to the root modulo 12 is not written, so C
        // with bass 12 stays "C".
        return chord.Bass >= 0 && Mod12(chord.Bass) != Mod12(chord.Root)
            ? name + "/" + Note(chord.Bass + transpose, notation, flats) : name;
    }

    /// <summary>For automatic spelling: whether the piece sounds more "flat" or "sharp". Duration-weighted
    /// pitch-class profile correlated with the 12 major key profiles (Krumhansl).</summary>
    public static bool? Flats(IReadOnlyList<ChordEvent> chords, int transpose = 0)
    {
        var pc = new double[12];
        foreach (var ev in chords)
        {
            // Events of zero or negative length still weigh 1 ms, so every chord adds to the
            // profile.
            var w = Math.Max(1, ev.EndMs - ev.StartMs);
            foreach (var i in ChordQualities.Intervals(ev.Chord.Quality)) pc[Mod12(ev.Chord.Root + i)] += w;
        }
        // With no chords, or none adding intervals, there is no key to judge, and null means the
        // mixed spelling.
        if (pc.All(v => v == 0)) return null;
        var major = new double[] { 6.35, 2.23, 3.48, 2.33, 4.38, 4.09, 2.52, 5.19, 2.39, 3.66, 2.29, 2.88 };
        var best = 0;
        var bestScore = double.MinValue;
        for (int tonic = 0; tonic < 12; tonic++)
        {
            double score = 0;
            // Rotating the profile by the tonic scores every major key against the same
            // pitch-class totals; ties keep the lower tonic.
            for (int p = 0; p < 12; p++) score += pc[p] * major[Mod12(p - tonic)];
            if (score > bestScore) { bestScore = score; best = tonic; }
        }
        // The transposed tonic decides: 0 returns null (mixed), 1, 3, 5, 8 or 10 returns flats,
        // and the rest return sharps, e.g. tonic 5 transposed by 2 gives 7, so sharps.
        return Mod12(best + transpose) switch { 0 => null, 1 or 3 or 5 or 8 or 10 => true, _ => false };
    }

    /// <summary>
    /// Wraps negatives into 0..11, e.g. -1 gives 11, which C#'s % alone would leave as -1.
    /// </summary>
    internal static int Mod12(int x) => ((x % 12) + 12) % 12;

    /// <summary>Parse written chords: a root (note or solfège, flat or sharp, with or without an
    /// accidental before the quality suffix) followed by any symbol the qualities' names use, such as
    /// "CM7", "Do#°" or "Dm7-5"; optionally a slash bass: "C/G", "Do/Reb". Null if not a chord.</summary>
    public static Chord? Parse(string name)
    {
        // A null name becomes empty, and spaces are removed so "C m7" reads as "Cm7".
        var s = (name ?? "").Trim().Replace('♯', '#').Replace('♭', 'b').Replace(" ", "");
        var bass = -1;
        var slash = s.LastIndexOf('/');
        // A slash at index 0 is not taken as a bass separator.
        if (slash > 0)
        {
            // The bass is taken only if some root reading uses up all the text after the slash;
            // otherwise the slash stays part of the suffix.
            foreach (var bassRoot in Roots(s[(slash + 1)..]))
                if (bassRoot.End == s.Length - slash - 1)
                {
                    bass = bassRoot.Pitch;
                    s = s[..slash];
                    break;
                }
        }
        // Solfège readings are yielded before the letter one, so "Do" is tried as C with an empty
        // suffix before D with suffix "o".
        foreach (var root in Roots(s))
            if (Quality(s[root.End..]) is { } quality)
                return new Chord(root.Pitch, quality, bass == root.Pitch ? -1 : bass);
        return null;
    }

    private static IEnumerable<(int Pitch, int End)> Roots(string s)
    {
        string[] doReMi = ["Do", "Re", "Mi", "Fa", "Sol", "La", "Si"];
        int[] natural = [0, 2, 4, 5, 7, 9, 11];
        for (var i = 0; i < doReMi.Length; i++)
            if (s.StartsWith(doReMi[i], StringComparison.OrdinalIgnoreCase))
                yield return Accidental(s, natural[i], doReMi[i].Length);
        // The letter's index in "CDEFGAB" is also its index in natural.
        var letter = s.Length > 0 ? "CDEFGAB".IndexOf(char.ToUpperInvariant(s[0])) : -1;
        if (letter >= 0) yield return Accidental(s, natural[letter], 1);
    }

    private static (int Pitch, int End) Accidental(string s, int pc, int length)
    {
        // Only one accidental is read, and Mod12 wraps it, so "Cb" gives 11 and "B#" gives 0.
        if (length < s.Length && s[length] == '#') return (Mod12(pc + 1), length + 1);
        if (length < s.Length && s[length] == 'b') return (Mod12(pc - 1), length + 1);
        return (pc, length);
    }

    private static readonly Dictionary<string, ChordQuality> Aliases = new()
    {
        ["M"] = ChordQuality.Major, ["maj"] = ChordQuality.Major,
        ["min"] = ChordQuality.Minor, ["mi"] = ChordQuality.Minor, ["-"] = ChordQuality.Minor,
        ["M7"] = ChordQuality.MajorSeventh, ["Maj7"] = ChordQuality.MajorSeventh,
        ["7M"] = ChordQuality.MajorSeventh, ["7+"] = ChordQuality.MajorSeventh, ["Δ"] = ChordQuality.MajorSeventh, ["Δ7"] = ChordQuality.MajorSeventh,
        ["min7"] = ChordQuality.MinorSeventh, ["mi7"] = ChordQuality.MinorSeventh, ["-7"] = ChordQuality.MinorSeventh,
        ["sus"] = ChordQuality.Sus4, ["7sus"] = ChordQuality.SeventhSus4,
        ["°"] = ChordQuality.Diminished, ["o"] = ChordQuality.Diminished,
        ["°7"] = ChordQuality.DiminishedSeventh, ["o7"] = ChordQuality.DiminishedSeventh,
        ["ø"] = ChordQuality.HalfDiminished, ["ø7"] = ChordQuality.HalfDiminished, ["m7(b5)"] = ChordQuality.HalfDiminished, ["m7-5"] = ChordQuality.HalfDiminished,
        ["+"] = ChordQuality.Augmented, ["+5"] = ChordQuality.Augmented, ["#5"] = ChordQuality.Augmented,
        ["add2"] = ChordQuality.AddNine,
        ["mM7"] = ChordQuality.MinorMajorSeventh, ["m7M"] = ChordQuality.MinorMajorSeventh, ["m7+"] = ChordQuality.MinorMajorSeventh,
    };

    /// <summary>
    /// The canonical suffixes are matched before the aliases, with the same case-sensitive
    /// comparison, so "M7" and "m7" stay distinct.
    /// </summary>
    private static ChordQuality? Quality(string suffix)
    {
        foreach (var q in Enum.GetValues<ChordQuality>())
            if (ChordQualities.Suffix(q) == suffix) return q;
        return Aliases.TryGetValue(suffix, out var alias) ? alias : null;
    }
}
