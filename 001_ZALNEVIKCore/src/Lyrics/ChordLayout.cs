using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Core.Lyrics;

/// <summary>
/// Pure placement logic for the chord sheet, so it can be unit-tested and never
/// piggyback on a lyric rebuild.
///
/// A chord is "entering at its syllable" once the song is within
/// <see cref="AnticipationMs"/> of its chord-change tick, so the anticipation tag lands
/// just ahead of the vocal landing on it - the same sense in which a karaoke syllable
/// lights up ahead of being sung.
/// </summary>
public static class ChordLayout
{
    /// <summary>
    /// How far ahead of a chord-change tick its tag appears. MIDI chord changes are
    /// played a moment early relative to the vocal by nature of how the track is
    /// produced; warping the track itself would silently re-roll the user's seeds every
    /// time.
    /// </summary>
    public const long AnticipationMs = 150;

    /// <summary>
    /// How long a line keeps its chords visible past its last syllable. A tag is drawn
    /// at most once per line, at the syllable nearest its tick - its length grows with
    /// the chord's name - not stretched across every syllable: a long run of notes per
    /// word is the normal shape of this music and a stretched version of this would
    /// bleed one chord's length visually into the next from every certainty.
    /// </summary>
    public const long TailMs = 2500;

    /// <summary>
    /// A chord-change tick with less than this much song left before the next one reads
    /// as a transit note, not a placement (at 160 BPM / 132 BPM inter-word ticks land
    /// 24-480ms apart, mostly grace-note transit) - recovering a real chord from that
    /// is a separate, deliberately-skipped project (no tempo or subdivision signature
    /// survives case insensitivity's cased spelling: 22 vs 2 "C" spellings, 24 vs 4 "Cm").
    /// </summary>
    public const long MinLeftoverMs = 250;

    /// <summary>
    /// Where a line's chord window ends: a little past its own last syllable, or sooner
    /// if the next line's first syllable already starts - one line's samples end exactly
    /// when the next begins, which is not a real overlap to tolerate anywhere, least of
    /// all here.
    /// </summary>
    public static long WindowEnd(IReadOnlyList<LyricLineData> lines, int index)
    {
        var line = lines[index];
        // An empty line falls back to its own StartTime, so its window is still TailMs long.
        var last = line.Items.Count > 0 ? line.Items[^1].Timestamp : line.StartTime;
        var tail = last + TailMs;
        // The next line's StartTime caps the window, so windows never overlap. Min also means a
        // next line starting before this one's tail cuts the tail short.
        return index + 1 < lines.Count ? Math.Min(lines[index + 1].StartTime, tail) : tail;
    }

    /// <summary>
    /// Place every line's chord markers: an entry tag for each distinct chord that
    /// becomes active inside the line's own display window (the chord already sounding
    /// at the line's first syllable included), at the syllable its tick lands on ahead
    /// of time.
    /// </summary>
    public static PlacedChord[][] Place(
        IReadOnlyList<LyricLineData> lines,
        IReadOnlyList<ChordEvent> chords,
        long syncOffsetMs = 0)
    {
        var result = new PlacedChord[lines.Count][];
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var entries = new List<PlacedChord>();
            if (line.Items.Count == 0 || chords.Count == 0)
            {
                result[i] = [];
                continue;
            }

            // Lyric timestamps are shifted by syncOffsetMs into the chord timeline. Instrumental
            // adds the offset the other way to go from song time to lyric time.
            var lineStart = line.StartTime - syncOffsetMs;
            var windowEnd = WindowEnd(lines, i) - syncOffsetMs;

            // The chord already sounding at the line's first syllable - it gets the
            // tag already painted once that syllable lights up - unless it's a transit
            // note about to give way to the next one (MinLeftoverMs), which would only
            // ever read as a second tag landing unhelpfully close to it a moment later.
            var seed = IndexAt(chords, lineStart);
            // Kept when at least MinLeftoverMs of the chord remains after lineStart, or when it is
            // the last chord, since no later chord can follow it. With lineStart 10000 and EndMs
            // 10200, only 200ms is left, so the chord is dropped.
            if (seed >= 0 && (chords[seed].EndMs - lineStart >= MinLeftoverMs || seed + 1 >= chords.Count))
                entries.Add(new PlacedChord(CharOf(line, 0), seed));

            // Starts after seed; when seed is -1 this scans from chord 0. The scan stops at the
            // first chord starting at or past windowEnd because StartMs is ordered.
            for (var c = seed + 1; c < chords.Count && chords[c].StartMs < windowEnd; c++)
            {
                // A chord starting at or before lineStart is either the seed or was rejected
                // above, so it must not be tagged again here.
                if (chords[c].StartMs <= lineStart) continue;

                // Converted back to lyric time and pushed later by AnticipationMs. A chord at
                // 4000ms with offset 100 lands against syllables timed up to 4250.
                var entryMs = chords[c].StartMs + syncOffsetMs + AnticipationMs;
                var syllable = 0;
                // Advances to the last syllable whose timestamp is at or before entryMs, staying
                // on syllable 0 when none is. An entry past the last syllable clamps to the final
                // one.
                while (syllable + 1 < line.Items.Count
                       && line.Items[syllable + 1].Timestamp <= entryMs)
                    syllable++;
                entries.Add(new PlacedChord(CharOf(line, syllable), c));
            }

            result[i] = entries.ToArray();
        }

        return result;
    }

    /// <summary>
    /// The changes not attached to any line's own syllables at all: a chord sounding at
    /// the playhead that no line's own placement window covers right now. Null while
    /// some line's window does cover it - this is the normal case all song, intros and
    /// outros included, since every line's window starts where the previous one ends
    /// and always extends past its own last syllable. Everything else is
    /// <see cref="ChordLayout"/>'s own known residual blind spot: audio before the
    /// first lyric line, or in the middle of a lyric with no upcoming line to cross
    /// into it (a gap of more than a minute, or the song's closing stretch).
    /// </summary>
    public static InstrumentalChords? Instrumental(
        IReadOnlyList<LyricLineData> lines,
        IReadOnlyList<ChordEvent> chords,
        long songMs,
        long syncOffsetMs = 0)
    {
        var current = IndexAt(chords, songMs);
        if (current < 0) return null;

        // Windows extend *past* their own line's own timing (TailMs), so comparing
        // songMs against a line's own start only ever reports a lyric's clearly
        // between two windows, not the whole stretch the line itself is still holding
        // onto.
        var songStart = songMs + syncOffsetMs;
        var active = StageLayout.FindActiveLineIndex(lines, songStart);
        // Null only while songStart is still inside the active line's window. Past that window,
        // the sounding chord is reported as instrumental.
        if (active >= 0 && songStart < WindowEnd(lines, active)) return null;

        // The next chord is -1 when the current one is the last.
        return new InstrumentalChords(current, current + 1 < chords.Count ? current + 1 : -1);
    }

    /// <summary>
    /// The <see cref="ChordEvent"/> covering <paramref name="ms"/>, or -1 if none does.
    /// The chords are ordered by <see cref="ChordEvent.StartMs"/>, so this is a binary
    /// search for the last one starting at or before <paramref name="ms"/>.
    /// </summary>
    public static int IndexAt(IReadOnlyList<ChordEvent> chords, long ms)
    {
        var low = 0;
        var high = chords.Count - 1;
        var found = -1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            // Ties go right, so among equal StartMs values the last one wins.
            if (chords[mid].StartMs <= ms)
            {
                found = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        // A chord starting at or before ms still misses once ms reaches its EndMs, which is
        // exclusive. This leaves gaps between chords as -1.
        return found >= 0 && ms < chords[found].EndMs ? found : -1;
    }

    /// <summary>
    /// The part of <paramref name="line"/>'s joined <see cref="LyricLineData.Text"/> a
    /// leading blank-timestamp word (tokenised as its own <see cref="SyltLyricItem"/> -
    /// not just cosmetic trim, the whole slot is a real slot) would otherwise push every
    /// later char index off by. Exposed for testing - the stage's chord-row layout uses
    /// this, never calls it on its own.
    /// </summary>
    public static int CharOf(LyricLineData line, int syllable)
    {
        var full = string.Concat(line.Items.Select(i => i.Text));
        // Starts negative by the length of the joined text's leading whitespace, so indices are
        // relative to the trimmed start.
        var offset = -(full.Length - full.TrimStart().Length);
        for (var i = 0; i < syllable; i++)
            offset += line.Items[i].Text.Length;
        var current = line.Items[syllable].Text;
        // Skips the current syllable's own leading whitespace so the index lands on its first
        // visible character. For the first syllable this cancels the negative start above.
        offset += current.Length - current.TrimStart().Length;
        // Clamped into line.Text, giving 0 for empty text. This keeps a mismatch between the
        // joined items and Text from producing an out-of-range index.
        return Math.Clamp(offset, 0, Math.Max(0, line.Text.Length - 1));
    }
}
