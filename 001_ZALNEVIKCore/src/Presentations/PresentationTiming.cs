namespace ZALNEVIK.Core.Presentations;

/// <summary>
/// Which slide is showing after how much time, and how long a presentation runs — both read the same
/// durations list.
/// </summary>
public static class PresentationTiming
{
    /// <summary>The shortest a video slide runs.</summary>
    public const long MinSlideMs = 1000;

    /// <summary>Two seconds.</summary>
    public const long MinFitPhotoMs = 2000;

    /// <summary>
    /// One hour, less one second.
    /// </summary>
    public const long MaxStopAfterMs = 3_599_000;

    /// <summary>
    /// What the presentation runs for: the slides, extended by the music — when
    /// <paramref name="stopAfterMs"/> is positive, by at most that much past the slides.
    /// </summary>
    public static long EndMs(long slidesMs, long musicMs, long stopAfterMs) =>
        stopAfterMs <= 0 ? Math.Max(slidesMs, musicMs) : Math.Max(slidesMs, Math.Min(musicMs, slidesMs + stopAfterMs));

    /// <summary>
    /// What the music comes to: each song's share, the tracks meeting over a fade — what the next one
    /// brings in is part of what this one plays.
    /// </summary>
    public static long MusicMs(IReadOnlyList<SongSpan> songs, long crossfadeMs)
    {
        var ms = 0L;
        for (var i = 0; i < songs.Count; i++)
        {
            var play = songs[i].PlayMs;
            ms += play;
            if (i > 0)
                ms -= Math.Min(crossfadeMs, Math.Min(play, songs[i - 1].PlayMs));
        }
        return ms;
    }

    /// <summary>A slide runs what it says for; otherwise its settings'.</summary>
    public static long SlideMs(Slide s, PresentationSettings settings) => s.Kind switch
    {
        SlideKind.Video => VideoEnd(s) is var end && end > 0
            ? Math.Max(MinSlideMs, end - s.VideoStartMs) : settings.PhotoMs,
        // A message names its time exactly as a photo does — zero keeps the default.
        SlideKind.Message => s.DurationMs > 0 ? s.DurationMs : settings.MessageMs,
        _ => s.DurationMs > 0 ? s.DurationMs : settings.PhotoMs,
    };

    /// <summary>Where the player stops the video — its own end, its length capping it.</summary>
    public static long VideoEnd(Slide s) =>
        s.VideoEndMs <= 0 || (s.VideoLengthMs > 0 && s.VideoEndMs >= s.VideoLengthMs)
            ? s.VideoLengthMs : s.VideoEndMs;

    /// <summary>Every slide's <see cref="SlideMs"/>, together.</summary>
    public static long SlidesMs(PresentationData data) => data.Slides.Sum(s => SlideMs(s, data.Settings));

    /// <summary>
    /// The slide on air after <paramref name="elapsedMs"/> — its index, and how far into it. At the
    /// last slide's end and beyond, the last; <see langword="-1"/> with nothing to show.
    /// </summary>
    public static (int Index, long IntoMs) At(IReadOnlyList<long> durations, long elapsedMs)
    {
        if (durations.Count == 0)
            return (-1, 0);

        var start = 0L;
        for (var i = 0; i < durations.Count; i++)
        {
            // A slide's own end belongs to the next slide, so at exactly 5000 with durations
            // [5000, 3000] the result is (1, 0).
            if (elapsedMs < start + durations[i])
                return (i, Math.Max(0, elapsedMs - start));
            start += durations[i];
        }
        // Past the end, the last slide is held on its final moment rather than moving beyond it.
        return (durations.Count - 1, durations[^1]);
    }

    /// <summary>When the slide at <paramref name="index"/> starts — every slide before's time, together.</summary>
    public static long StartOf(IReadOnlyList<long> durations, int index)
    {
        var ms = 0L;
        // An index past the end gives the total of all slides, which is where the show ends.
        for (var i = 0; i < Math.Min(index, durations.Count); i++)
            ms += durations[i];
        return ms;
    }
}
