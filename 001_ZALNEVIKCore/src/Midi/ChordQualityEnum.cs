namespace ZALNEVIK.Core.Midi;

/// <summary>
/// Chord qualities; intervals and suffixes are in <see cref="ChordQualities"/>. The order matters:
/// the first seventeen are the "Full" detail (<see cref="ChordDetails.Qualities"/>).
/// </summary>
public enum ChordQuality
{
    Major,
    Minor,
    Seventh,
    MajorSeventh,
    MinorSeventh,
    Sixth,
    MinorSixth,
    Sus4,
    Sus2,
    SeventhSus4,
    Diminished,
    DiminishedSeventh,
    HalfDiminished,
    Augmented,
    Ninth,
    MinorNinth,
    AddNine,
    MajorNinth,
    MajorSeventhSharpEleven,
    SixNine,
    MinorAddNine,
    MinorEleventh,
    MinorMajorSeventh,
    MinorMajorNinth,
    SeventhFlatFive,
    SeventhFlatNine,
    SeventhSharpNine,
    SeventhSharpEleven,
    SeventhFlatThirteen,
    Thirteenth,
    SeventhAugmented,
    MajorSeventhAugmented,
    Power,
    /// <summary>The root alone (with its octave), written "1+8".</summary>
    SingleNote,
}
