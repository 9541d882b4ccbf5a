namespace ZALNEVIK.Core.Midi;

/// <summary>
/// Chords written into a MIDI file as XF chord events: the sequencer-specific meta event
/// 43 7B 01 followed by root, type, bass note and bass type.
/// </summary>
public static class XfChords
{
    // XF chord types 0 to 33 in order; 34 cancels the chord.
    private static readonly ChordQuality?[] Types =
    [
        ChordQuality.Major, ChordQuality.Sixth, ChordQuality.MajorSeventh, ChordQuality.MajorSeventhSharpEleven,
        ChordQuality.AddNine, ChordQuality.MajorNinth, ChordQuality.SixNine, ChordQuality.Augmented,
        ChordQuality.Minor, ChordQuality.MinorSixth, ChordQuality.MinorSeventh, ChordQuality.HalfDiminished,
        ChordQuality.MinorAddNine, ChordQuality.MinorNinth, ChordQuality.MinorEleventh, ChordQuality.MinorMajorSeventh,
        ChordQuality.MinorMajorNinth, ChordQuality.Diminished, ChordQuality.DiminishedSeventh, ChordQuality.Seventh,
        ChordQuality.SeventhSus4, ChordQuality.SeventhFlatFive, ChordQuality.Ninth, ChordQuality.SeventhSharpEleven,
        ChordQuality.Thirteenth, ChordQuality.SeventhFlatNine, ChordQuality.SeventhFlatThirteen, ChordQuality.SeventhSharpNine,
        ChordQuality.MajorSeventhAugmented, ChordQuality.SeventhAugmented, ChordQuality.SingleNote, ChordQuality.Power,
        ChordQuality.Sus4, ChordQuality.Sus2,
    ];

    // C D E F G A B as pitch classes, for the note numbers 1 to 7.
    private static readonly int[] Notes = [0, 2, 4, 5, 7, 9, 11];

    /// <summary>The file's XF chords in time, each holding until the next; empty when it has none.</summary>
    public static IReadOnlyList<ChordEvent> Read(MidiFile file, string detail)
    {
        var marks = new List<(double Ms, Chord? Chord)>();
        foreach (var e in file.Events)
        {
            if (!e.IsMeta || e.MetaType != 0x7F || e.Bytes is not { Length: >= 7 } b
                || b[0] != 0x43 || b[1] != 0x7B || b[2] != 0x01) continue;
            Chord? chord = Root(b[3]) is { } root && b[4] < Types.Length && Types[b[4]] is { } quality
                ? new Chord(root, quality, Root(b[5]) is { } bass && bass != root ? bass : -1)
                : null;
            marks.Add((e.Ms, chord));
        }
        return WrittenChords.FromMarks(marks, file.DurationMs, detail);
    }

    // Low nibble: the note 1-7 (C to B); high nibble: the accidental, 3 natural, each step a semitone.
    private static int? Root(byte value)
    {
        int note = value & 0x0F, accidental = value >> 4;
        if (note is < 1 or > 7) return null;
        return ((Notes[note - 1] + accidental - 3) % 12 + 12) % 12;
    }
}
