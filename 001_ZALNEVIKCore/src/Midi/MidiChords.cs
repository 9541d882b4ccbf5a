/*
 * Finds a chord progression in a MIDI file. It pairs note-ons and note-offs into weighted notes,
 * leaving out the drum channel and the given melody channel. It cuts the timeline into beat
 * segments, or into 500 ms pieces when there is no usable beat grid. It measures each segment's
 * pitch-class energy and sampled lowest notes. A best-path search then runs over every root and
 * quality plus a silence state, where changing chord costs least on downbeats. Runs of one state
 * become chord events, and silence runs produce none.
 */
namespace ZALNEVIK.Core.Midi;

public static class MidiChords
{
    const int DrumChannel = 9;
    const double FixedSegmentMs = 500;
    const int BassSamples = 4;
    const double OutsideWeight = 0.6;
    const double PresentThreshold = 0.07;
    const double RootMissing = 0.25;
    const double FifthMissing = 0.06;
    const double ToneMissing = 0.15;
    const double BassBonus = 0.12;
    const double WeakPenalty = 0.6;
    const double SilenceScore = 0.5;
    const double ChangeOnDownbeat = 0.2, ChangeOnHalfBar = 0.35, ChangeOffBeat = 0.6;
    const double SlashShare = 0.6;

    public static IReadOnlyList<ChordEvent> Detect(MidiFile file, int? melodyChannel, string detail)
    {
        var notes = Notes(file, melodyChannel);
        if (notes.Count == 0) return Array.Empty<ChordEvent>();
        var segments = Segments(file);
        if (segments.Count == 0) return Array.Empty<ChordEvent>();

        int n = segments.Count;
        // energy[i] holds overlap-times-weight per pitch class, while bass[i] counts how many of
        // the segment's bass samples had each pitch class as the lowest key.
        var energy = new double[n][]; var bass = new int[n][];
        for (int i = 0; i < n; i++) { energy[i] = new double[12]; bass[i] = new int[12]; }
        Measure(notes, segments, energy, bass);

        var qualities = ChordDetails.Qualities(detail);
        var candidates = new List<Chord>();
        foreach (var q in qualities) for (int r = 0; r < 12; r++) candidates.Add(new Chord(r, q, -1));
        var intervals = qualities.ToDictionary(q => q, ChordQualities.Intervals);

        int m = candidates.Count;
        // The silence state sits just past the last candidate index, so path values equal to m
        // mean "no chord".
        int silence = m;
        int states = m + 1;

        var back = new int[n][];
        var prevScores = new double[states];
        var curScores = new double[states];

        for (int i = 0; i < n; i++)
        {
            var seg = segments[i];
            double total = energy[i].Sum();
            // When the segment is empty the all-zero array is reused as shares, so every
            // candidate's tones count as missing.
            var shares = total > 0 ? energy[i].Select(v => v / total).ToArray() : energy[i];
            // Weights lie between 0.5 and 1, so a note held across the whole segment passes the
            // energy test, but a lone pitch class still marks the segment weak because two classes
            // need at least a 10% share.
            bool weak = total < 0.5 * (seg.End - seg.Start) || shares.Count(v => v >= 0.1) < 2;
            int samples = bass[i].Sum();
            double changeCost = i == 0 ? 0 : seg.Downbeat ? ChangeOnDownbeat : seg.HalfBar ? ChangeOnHalfBar : ChangeOffBeat;

            int best = 0;
            // Moving into any state comes from the single best previous state, so it is found once
            // per segment rather than per state.
            for (int s = 1; s < states; s++) if (prevScores[s] > prevScores[best]) best = s;

            back[i] = new int[states];
            for (int s = 0; s < states; s++)
            {
                double emission = s == silence
                    ? (weak ? SilenceScore : 0)
                    : Score(candidates[s], intervals[candidates[s].Quality], shares, bass[i], samples, weak);

                double stay = prevScores[s];
                double move = prevScores[best] - changeCost;
                // Ties favour staying, so an equal score never triggers a chord change.
                bool useStay = i == 0 || stay >= move;

                curScores[s] = emission + (i == 0 ? 0 : useStay ? stay : move);
                back[i][s] = useStay ? s : best;
            }
            (prevScores, curScores) = (curScores, prevScores);
        }

        var path = new int[n];
        int cur = 0;
        for (int s = 1; s < states; s++) if (prevScores[s] > prevScores[cur]) cur = s;
        // The path is rebuilt backwards from the best final state through the stored predecessors.
        for (int i = n - 1; i >= 0; i--) { path[i] = cur; cur = back[i][cur]; }

        var events = new List<ChordEvent>();
        int t = 0;
        while (t < n)
        {
            int j = t;
            while (j + 1 < n && path[j + 1] == path[t]) j++;
            if (path[t] != silence)
            {
                var chord = candidates[path[t]];
                if (detail == "Full") chord = chord with { Bass = SlashBass(chord, bass, t, j) };
                // Event times are the first segment's start and the last segment's end, rounded to
                // whole milliseconds.
                events.Add(new((long)Math.Round(segments[t].Start), (long)Math.Round(segments[j].End), chord));
            }
            t = j + 1;
        }
        return events;
    }

    static double Score(Chord chord, int[] intervals, double[] shares, int[] bass, int samples, bool weak)
    {
        double spelled = 0, miss = 0;
        foreach (int o in intervals)
        {
            double v = shares[(chord.Root + o) % 12];
            spelled += v;
            // The penalty grows linearly as a tone fades, so a root with share 0 costs 0.25 and
            // one at 0.035 costs 0.125, while a faint fifth costs far less.
            if (v < PresentThreshold)
                miss += (PresentThreshold - v) / PresentThreshold *
                    (o == 7 ? FifthMissing : o == 0 ? RootMissing : ToneMissing);
        }
        // For example, a major triad holding 0.3 of the energy on each tone spells 0.9, loses 0.6
        // × 0.1 = 0.06 for outside energy and scores 0.84.
        double score = spelled - OutsideWeight * (1 - spelled) - miss - Complexity(chord.Quality);
        // The bonus is the fraction of sampled bass slots whose lowest note is the chord root.
        if (samples > 0) score += BassBonus * bass[chord.Root] / samples;
        return weak ? score - WeakPenalty : score;
    }

    /// <summary>
    /// These small costs only break near-ties, so with equal fits the simpler quality wins.
    /// </summary>
    static double Complexity(ChordQuality q) => q switch
    {
        ChordQuality.Major => 0,
        ChordQuality.Minor => 0.01,
        ChordQuality.Seventh => 0.03,
        ChordQuality.MinorSeventh => 0.04,
        ChordQuality.MajorSeventh => 0.05,
        ChordQuality.Sus4 or ChordQuality.Diminished => 0.06,
        ChordQuality.Sixth or ChordQuality.SeventhSus4 or ChordQuality.HalfDiminished => 0.07,
        ChordQuality.MinorSixth or ChordQuality.Sus2 or ChordQuality.DiminishedSeventh
            or ChordQuality.Augmented or ChordQuality.Ninth or ChordQuality.AddNine => 0.08,
        _ => 0.09,
    };

    /// <summary>
    /// The lowest sampled pitch class over the run becomes a slash bass only if it differs from the
    /// root and fills at least 60% of the samples, for example 7 of 10.
    /// </summary>
    static int SlashBass(Chord chord, int[][] bass, int from, int to)
    {
        var total = new int[12];
        for (int i = from; i <= to; i++)
            for (int p = 0; p < 12; p++) total[p] += bass[i][p];
        int sum = total.Sum();
        if (sum == 0) return -1;
        // When counts tie, IndexOf returns the lowest pitch class.
        int best = Array.IndexOf(total, total.Max());
        return best != chord.Root && total[best] >= SlashShare * sum ? best : -1;
    }

    readonly record struct Note(double Start, double End, int Key, double Weight);

    readonly record struct Segment(double Start, double End, bool Downbeat, bool HalfBar);

    static List<Note> Notes(MidiFile file, int? melodyChannel)
    {
        var notes = new List<Note>();
        // Each open note is stacked per channel and pitch, so overlapping repeats of one key close
        // last-in first-out.
        var open = new Dictionary<(int channel, int pitch), Stack<(double start, int velocity)>>();
        void Emit(double start, double end, int pitch, int velocity)
        {
            if (end > start)
                notes.Add(new(start, end, pitch, 0.5 + 0.5 * velocity / 127d));
        }
        foreach (var e in file.Events)
        {
            if (!e.IsChannel || e.Channel == DrumChannel || e.Channel == melodyChannel) continue;
            if (e.Command != 128 && e.Command != 144) continue;
            var key = (e.Channel, (int)e.Data1);
            if (e.IsNoteOn)
            {
                if (!open.TryGetValue(key, out var stack)) open[key] = stack = new();
                stack.Push((e.Ms, (int)e.Data2));
                continue;
            }
            // A note-off with no open note on the same key is ignored.
            if (!open.TryGetValue(key, out var opened) || opened.Count == 0) continue;
            var (t, velocity) = opened.Pop();
            Emit(t, e.Ms, e.Data1, velocity);
        }
        // Notes never released are closed at the file's end.
        foreach (var (key, stack) in open)
            foreach (var (t, velocity) in stack)
                Emit(t, file.DurationMs, key.pitch, velocity);
        notes.Sort((a, b) => a.Start.CompareTo(b.Start));
        return notes;
    }

    static List<Segment> Segments(MidiFile file)
    {
        var segments = new List<Segment>();
        double end = file.DurationMs;
        var grid = BeatGrid.From(file);
        if (grid.Count < 2)
        {
            // Without a grid every fourth fixed piece counts as a downbeat and the piece two after
            // it as a half bar.
            for (double t = 0; t < end; t += FixedSegmentMs)
                segments.Add(new(t, Math.Min(end, t + FixedSegmentMs), segments.Count % 4 == 0, segments.Count % 4 == 2));
            return segments;
        }
        for (int i = 0; i < grid.Count; i++)
        {
            double start = grid[i].Ms;
            double stop = i + 1 < grid.Count ? grid[i + 1].Ms : end;
            // Grid points at the same time as the next one give empty segments and are skipped.
            if (stop <= start) continue;
            // The bar is measured from the nearest downbeat at or before this beat, or from the
            // first beat if there is none.
            int bar = i;
            while (bar > 0 && !grid[bar].Downbeat) bar--;
            int next = i + 1;
            while (next < grid.Count && !grid[next].Downbeat) next++;
            int period = next - bar;
            int offset = i - bar;
            // A half bar exists only in even bars of four or more beats, for example beat 2 of a
            // 4-beat bar, and never in a 3-beat bar.
            segments.Add(new(start, stop, grid[i].Downbeat, period % 2 == 0 && period >= 4 && offset == period / 2));
        }
        return segments;
    }

    static void Measure(List<Note> notes, List<Segment> segments, double[][] energy, int[][] bass)
    {
        var starts = segments.Select(s => s.Start).ToArray();
        var lowest = new int[segments.Count * BassSamples];
        Array.Fill(lowest, int.MaxValue);

        foreach (var note in notes)
        {
            // Segment starts are in ascending order, so a miss lands on the segment just before
            // the insertion point, which is the one containing the note's start.
            int at = Array.BinarySearch(starts, note.Start);
            if (at < 0) at = Math.Max(0, ~at - 1);
            for (; at < segments.Count && segments[at].Start < note.End; at++)
            {
                var seg = segments[at];
                double overlap = Math.Min(note.End, seg.End) - Math.Max(note.Start, seg.Start);
                if (overlap <= 0) continue;
                energy[at][note.Key % 12] += overlap * note.Weight;
                for (int sample = 0; sample < BassSamples; sample++)
                {
                    // Samples sit at the midpoints of four equal slices, at 1/8, 3/8, 5/8 and 7/8
                    // of the segment.
                    double time = seg.Start + (sample + 0.5) * (seg.End - seg.Start) / BassSamples;
                    int slot = at * BassSamples + sample;
                    if (note.Start <= time && time < note.End && note.Key < lowest[slot]) lowest[slot] = note.Key;
                }
            }
        }

        // Each sampled slot where something sounds adds one count for its lowest key, so a segment
        // collects at most four bass counts.
        for (int slot = 0; slot < lowest.Length; slot++)
            if (lowest[slot] != int.MaxValue) bass[slot / BassSamples][lowest[slot] % 12]++;
    }
}
