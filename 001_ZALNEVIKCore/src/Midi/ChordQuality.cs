/*
 * Describes each chord quality three ways: the pitch classes above its root, the suffix printed
 * after the root, and the major, minor or seventh reading it folds to. It also picks which
 * qualities a detail setting offers and which root notation applies. Each switch in ChordQualities
 * ends in a discard arm, so a quality none of them names reads as the root alone, prints "1+8" and
 * folds to Major. Detail and notation are plain strings. A notation that is null or not one of the
 * known three falls back on the one chosen for the language.
 */
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.Core.Midi;

/// <summary>The pitch classes and printed suffix of each chord quality, and the simple reading it folds to.</summary>
public static class ChordQualities
{
    /// <remarks>Pitch classes above the root; extensions past the octave are folded back into it.</remarks>
    public static int[] Intervals ( ChordQuality q ) => q switch
    {
        ChordQuality.Major => [0, 4, 7],
        ChordQuality.Minor => [0, 3, 7],
        ChordQuality.Seventh => [0, 4, 7, 10],
        ChordQuality.MajorSeventh => [0, 4, 7, 11],
        ChordQuality.MinorSeventh => [0, 3, 7, 10],
        ChordQuality.Sixth => [0, 4, 7, 9],
        ChordQuality.MinorSixth => [0, 3, 7, 9],
        ChordQuality.Sus4 => [0, 5, 7],
        ChordQuality.Sus2 => [0, 2, 7],
        ChordQuality.SeventhSus4 => [0, 5, 7, 10],
        ChordQuality.Diminished => [0, 3, 6],
        ChordQuality.DiminishedSeventh => [0, 3, 6, 9],
        ChordQuality.HalfDiminished => [0, 3, 6, 10],
        ChordQuality.Augmented => [0, 4, 8],
        ChordQuality.Ninth => [0, 4, 7, 10, 2],
        ChordQuality.MinorNinth => [0, 3, 7, 10, 2],
        ChordQuality.AddNine => [0, 4, 7, 2],
        ChordQuality.MajorNinth => [0, 4, 7, 11, 2],
        ChordQuality.MajorSeventhSharpEleven => [0, 4, 7, 11, 6],
        ChordQuality.SixNine => [0, 4, 7, 9, 2],
        ChordQuality.MinorAddNine => [0, 3, 7, 2],
        ChordQuality.MinorEleventh => [0, 3, 7, 10, 5],
        ChordQuality.MinorMajorSeventh => [0, 3, 7, 11],
        ChordQuality.MinorMajorNinth => [0, 3, 7, 11, 2],
        ChordQuality.SeventhFlatFive => [0, 4, 6, 10],
        ChordQuality.SeventhFlatNine => [0, 4, 7, 10, 1],
        ChordQuality.SeventhSharpNine => [0, 4, 7, 10, 3],
        ChordQuality.SeventhSharpEleven => [0, 4, 7, 10, 6],
        ChordQuality.SeventhFlatThirteen => [0, 4, 7, 10, 8],
        ChordQuality.Thirteenth => [0, 4, 7, 10, 9],
        ChordQuality.SeventhAugmented => [0, 4, 8, 10],
        ChordQuality.MajorSeventhAugmented => [0, 4, 8, 11],
        ChordQuality.Power => [0, 7],
        _ => [0],
    };

    /// <summary>
    /// Each arm matches the same quality in Intervals. Major prints an empty suffix, so the chord
    /// shows as its root alone, and HalfDiminished prints as m7b5 rather than a name of its own.
    /// </summary>
    public static string Suffix ( ChordQuality q ) => q switch
    {
        ChordQuality.Major => "",
        ChordQuality.Minor => "m",
        ChordQuality.Seventh => "7",
        ChordQuality.MajorSeventh => "maj7",
        ChordQuality.MinorSeventh => "m7",
        ChordQuality.Sixth => "6",
        ChordQuality.MinorSixth => "m6",
        ChordQuality.Sus4 => "sus4",
        ChordQuality.Sus2 => "sus2",
        ChordQuality.SeventhSus4 => "7sus4",
        ChordQuality.Diminished => "dim",
        ChordQuality.DiminishedSeventh => "dim7",
        ChordQuality.HalfDiminished => "m7b5",
        ChordQuality.Augmented => "aug",
        ChordQuality.Ninth => "9",
        ChordQuality.MinorNinth => "m9",
        ChordQuality.AddNine => "add9",
        ChordQuality.MajorNinth => "maj9",
        ChordQuality.MajorSeventhSharpEleven => "maj7#11",
        ChordQuality.SixNine => "6/9",
        ChordQuality.MinorAddNine => "madd9",
        ChordQuality.MinorEleventh => "m11",
        ChordQuality.MinorMajorSeventh => "m(maj7)",
        ChordQuality.MinorMajorNinth => "m(maj9)",
        ChordQuality.SeventhFlatFive => "7b5",
        ChordQuality.SeventhFlatNine => "7b9",
        ChordQuality.SeventhSharpNine => "7#9",
        ChordQuality.SeventhSharpEleven => "7#11",
        ChordQuality.SeventhFlatThirteen => "7b13",
        ChordQuality.Thirteenth => "13",
        ChordQuality.SeventhAugmented => "7#5",
        ChordQuality.MajorSeventhAugmented => "maj7#5",
        ChordQuality.Power => "5",
        _ => "1+8",
    };

    /// <summary>
    /// Qualities with a minor seventh (10) over a major or suspended chord fold to Seventh;
    /// SeventhSus4 and SeventhAugmented count here too. Qualities whose third is minor (3 in the
    /// second place of Intervals) fold to Minor, diminished ones included. SeventhSharpNine also
    /// holds a 3, but only as its added ninth, so it stays Seventh. The rest fold to Major, as do
    /// MajorSeventh, Sus2, Power and any unnamed quality.
    /// </summary>
    public static ChordQuality Simple ( ChordQuality q ) => q switch
    {
        ChordQuality.Seventh or ChordQuality.SeventhSus4 or ChordQuality.Ninth
            or ChordQuality.SeventhFlatFive or ChordQuality.SeventhFlatNine or ChordQuality.SeventhSharpNine
            or ChordQuality.SeventhSharpEleven or ChordQuality.SeventhFlatThirteen or ChordQuality.Thirteenth
            or ChordQuality.SeventhAugmented => ChordQuality.Seventh,
        ChordQuality.Minor or ChordQuality.MinorSeventh or ChordQuality.MinorSixth
            or ChordQuality.Diminished or ChordQuality.DiminishedSeventh or ChordQuality.HalfDiminished
            or ChordQuality.MinorNinth or ChordQuality.MinorAddNine or ChordQuality.MinorEleventh
            or ChordQuality.MinorMajorSeventh or ChordQuality.MinorMajorNinth => ChordQuality.Minor,
        _ => ChordQuality.Major,
    };
}

/// <summary>How much of a chord is read: "Simple" offers major, minor and seventh, "Full" the first seventeen qualities; see <see cref="ChordQualities.Simple"/>.</summary>
public static class ChordDetails
{
    /// <summary>
    /// These strings are the stored setting values; Qualities compares against Full exactly, case
    /// included.
    /// </summary>
    public const string Simple = "Simple";
    public const string Full = "Full";

    public static readonly IReadOnlyList<string> All = [Simple, Full];

    /// <summary>
    /// Any string other than Full, null included, gives the three simple qualities. Full slices the
    /// first seventeen values Enum.GetValues returns, which come sorted by numeric value.
    /// Renumbering ChordQuality therefore changes what Full offers, and an enum with fewer than
    /// seventeen values makes the slice throw.
    /// </summary>
    public static IReadOnlyList<ChordQuality> Qualities ( string detail ) =>
        detail == Full ? Enum.GetValues<ChordQuality>()[..17] : [ChordQuality.Major, ChordQuality.Minor, ChordQuality.Seventh];
}

/// <summary>How chord roots are written, and which notation each language falls back on when none is chosen.</summary>
public static class ChordNotations
{
    public const string DoReMi = "DoReMi";
    public const string Letters = "Letters";
    public const string German = "German";

    /// <summary>
    /// Resolve checks a stored notation against this list with an exact, case-sensitive match.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [DoReMi, Letters, German];

    /// <summary>
    /// Three languages fall on DoReMi and three on German; every other Lng value gets Letters.
    /// </summary>
    public static string ForLanguage ( Lng lang ) => lang switch
    {
        Lng.It or Lng.Es or Lng.Fr => DoReMi,
        Lng.De or Lng.Hr or Lng.Sl => German,
        _ => Letters,
    };

    /// <summary>
    /// A stored notation is kept only when it equals one of All exactly. Null, or a differently
    /// cased value such as "letters", falls back on the language: null with Lng.De gives German.
    /// </summary>
    public static string Resolve ( string? notation, Lng lang ) => notation is not null && All.Contains( notation ) ? notation : ForLanguage( lang );
}
