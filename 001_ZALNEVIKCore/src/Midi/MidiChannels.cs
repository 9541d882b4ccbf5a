using ZALNEVIK.Core.Lyrics;

namespace ZALNEVIK.Core.Midi;

/// <summary>What each of a MIDI file's 16 channels holds, and which one sings the melody.</summary>
public static class MidiChannels
{
    /// <summary>
    /// One summary per channel: whether it plays notes, the name of the first track that plays on
    /// it, and its first program and bank.
    /// </summary>
    public static MidiChannelInfo[] Describe(MidiFile file)
    {
        var infos = new MidiChannelInfo[16];
        for (int ch = 0; ch < 16; ch++)
        {
            var events = file.Events.Where(e => e.IsChannel && e.Channel == ch).ToList();
            var firstNote = events.FirstOrDefault(e => e.IsNoteOn);
            bool hasNotes = events.Any(e => e.IsNoteOn);
            string track = hasNotes && firstNote.Track < file.TrackNames.Count ? file.TrackNames[firstNote.Track] : "";
            int program = events.FirstOrDefault(e => e.Command == 0xC0) is { Status: not 0 } pc ? pc.Data1 : 0;
            int bank = events.FirstOrDefault(e => e.Command == 0xB0 && e.Data1 == 0) is { Status: not 0 } cc ? cc.Data2 : 0;
            infos[ch] = new MidiChannelInfo(ch, hasNotes, track, program, bank);
        }
        return infos;
    }

    /// <summary>
    /// The channel whose notes start with the most syllables (within a tolerance); null with no
    /// lyrics or no match. The drum channel is never the melody.
    /// </summary>
    public static int? FindMelody(MidiFile file, IReadOnlyList<SyltLyricItem> lyrics, double toleranceMs = 80)
    {
        if (lyrics.Count == 0) return null;
        var syllables = lyrics.Where(l => !string.IsNullOrWhiteSpace(l.Text)).Select(l => (double)l.Timestamp).ToArray();
        int? best = null;
        int bestHits = 0;
        for (int ch = 0; ch < 16; ch++)
        {
            if (ch == 9) continue;
            var onsets = file.Events.Where(e => e.IsNoteOn && e.Channel == ch).Select(e => e.Ms).ToArray();
            if (onsets.Length == 0) continue;
            int hits = syllables.Count(ms => Near(onsets, ms, toleranceMs));
            if (hits > bestHits) (best, bestHits) = (ch, hits);
        }
        return best;
    }

    // The onsets are in time order, so a binary search finds the nearest one.
    private static bool Near(double[] sorted, double ms, double tolerance)
    {
        int i = Array.BinarySearch(sorted, ms);
        if (i >= 0) return true;
        i = ~i;
        return i < sorted.Length && sorted[i] - ms <= tolerance || i > 0 && ms - sorted[i - 1] <= tolerance;
    }
}
