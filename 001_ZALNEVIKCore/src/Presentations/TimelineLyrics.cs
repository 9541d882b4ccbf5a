using ZALNEVIK.Core.Lyrics;

namespace ZALNEVIK.Core.Presentations;

/// <summary>The lyric lines of one song and the sync offset they are heard with.</summary>
public sealed record SongLyrics(IReadOnlyList<LyricLineData> Lines, long SyncOffsetMs);

/// <summary>
/// One lyric line placed on the timeline: when in the presentation it runs, its text, which
/// song it comes from, and whether it overlaps a neighbouring song.
/// </summary>
public sealed record TimelineLine(long FromMs, long ToMs, string Text, int Song, bool Shared);

/// <summary>The lines the timeline shows are written here, once, and read back where they are wanted.</summary>
public static class TimelineLyrics
{
    /// <summary>
    /// Every line of each song's lyrics, shifted by its sync offset, placed in presentation
    /// time and clipped to the song's own stretch. A line that ends up with no room is left
    /// out; one that reaches into the previous or next song is marked shared.
    /// </summary>
    public static IReadOnlyList<TimelineLine> Lines(
        MusicMap music, IReadOnlyList<SongLyrics> lyrics)
    {
        var lines = new List<TimelineLine>();
        int songs = music.Songs.Count;
        for (int i = 0; i < Math.Min(songs, lyrics.Count); i++)
        {
            var (own, offset) = lyrics[i];
            // Lyric times are shifted back by the sync offset before mapping into presentation
            // time.
            long At(int line) => music.ToPresentation(i, own[line].StartTime - offset);
            var start = music.StartOf(i);
            var end = music.EndOf(i);
            for (int j = 0; j < own.Count; j++)
            {
                var from = Math.Max(start, At(j));
                // A line runs until the next line starts; the last one runs to the end of her
                // song.
                var to = Math.Min(end, j + 1 < own.Count ? At(j + 1) : end);
                if (to <= from) continue;
                // Songs can overlap in presentation time, so a line inside the previous song's end
                // or the next one's start is marked shared.
                bool shared = (i > 0 && from < music.EndOf(i - 1))
                    || (i + 1 < songs && to > music.StartOf(i + 1));
                lines.Add(new(from, to, own[j].Text, i, shared));
            }
        }
        return lines;
    }
}
