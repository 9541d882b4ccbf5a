namespace ZALNEVIK.Core.Midi;

/// <summary>Written chords as an annotation of a lead-sheet MIDI: piecewise from chord symbols
/// placed in time. The symbols are read as text—located in time and parsed.</summary>
public static class WrittenChords
{
    /// <param name="marks">Chord symbols placed in time, in ms, each holding until the next one.</param>
    public static IReadOnlyList<ChordEvent> FromMarks(
        IReadOnlyList<(double Ms, Chord? Chord)> marks, long durationMs, string detail)
    {
        if (marks.Count == 0) return [];
        var events = new List<ChordEvent>();
        // The last mark holds until the end of the piece, or ends where it starts if it lies past
        // the end.
        var end = Math.Max(durationMs, (long)Math.Round(marks[^1].Ms));
        for (int i = 0; i < marks.Count; i++)
        {
            // A mark with no chord ends the previous chord and leaves a gap until the next mark.
            if (marks[i].Chord is not {} c) continue;
            if (detail != "Full") c = new Chord(c.Root, ChordQualities.Simple(c.Quality)); // drop the bass
            var start = (long)Math.Round(marks[i].Ms);
            var stop = i + 1 < marks.Count ? (long)Math.Round(marks[i + 1].Ms) : end;
            // Marks at the same time after rounding give empty pieces, which are dropped.
            if (stop <= start) continue;
            // Adjacent pieces with the same chord are one chord.
            if (events.Count > 0 && events[^1].Chord == c && events[^1].EndMs == start)
                events[^1] = events[^1] with { EndMs = stop };
            else
                events.Add(new ChordEvent(start, stop, c));
        }
        return events;
    }

    /// <param name="chords">Chord symbols at MIDI ticks, for converted files.</param>
    public static IReadOnlyList<ChordEvent> FromTag(
        IReadOnlyList<(long Tick, string Name)> chords, long durationMs, string detail)
    {
        var marks = new List<(double Ms, Chord? Chord)>();
        marks.AddRange((chords ?? [])
            .OrderBy(c => c.Tick)
            .Select(c => ((double)c.Tick, ChordNames.Parse(c.Name))));
        return FromMarks(marks, durationMs, detail);
    }
}
