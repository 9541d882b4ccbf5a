namespace ZALNEVIK.Core.Presentations;

/// <summary>Which slide a point in the strip is on and what dragging it does to her.</summary>
public static class TimelineEdit
{
    public static (int Index, TimelineGrip Grip) Hit(
        IReadOnlyList<Slide> slides, TimelineLayout layout,
        double ms, double toleranceMs)
    {
        int count = Math.Min(slides.Count, layout.Starts.Count);
        for (int i = 0; i < count; i++)
        {
            long start = layout.Starts[i];
            long end = start + layout.Durations[i];
            // Ends are exclusive, so a point on a boundary belongs to the later slide.
            if (ms < start || ms >= end) continue;
            bool nearStart = ms - start <= toleranceMs;
            // Near both edges of a short slide, whichever edge is closer wins.
            if (end - ms <= toleranceMs && (!nearStart || end - ms < ms - start))
                return (i, TimelineGrip.End);
            // The first non-video slide has no start grip, since her start is the presentation's
            // start.
            if (nearStart && !slides[i].Locked && (slides[i].Kind == SlideKind.Video || i > 0))
                return (i, TimelineGrip.Start);
            // A locked slide's start cannot move, so a grab near it drags the previous slide's end
            // instead.
            if (nearStart && i > 0) return (i - 1, TimelineGrip.End);
            return (i, slides[i].Locked ? TimelineGrip.None : TimelineGrip.Body);
        }
        // Past the last slide, a point within tolerance of the end still grabs her end.
        long last = EdgeAt(layout, count);
        return count > 0 && ms >= last && ms - last <= toleranceMs
            ? (count - 1, TimelineGrip.End) : (-1, TimelineGrip.None);
    }

    /// <summary>The edit a handle's drag makes, by what part of her it is.</summary>
    public static void Drag(PresentationData data, MusicMap music,
        int index, TimelineGrip grip, long ms)
    {
        var slide = data.Slides[index];
        long start = SlideTimeline.Settle(data, music).Starts[index];
        bool video = slide.Kind == SlideKind.Video;
        switch (grip)
        {
            case TimelineGrip.Start when video:
                // Dragging a video's start trims her head while her file end stays put, so she
                // starts later in the file.
                SlideTimeline.TrimVideo(data, music, index,
                    slide.VideoStartMs + ms - start,
                    slide.VideoStartMs + PresentationTiming.SlideMs(slide, data.Settings));
                break;
            case TimelineGrip.Start:
                SlideTimeline.SetStart(data, music, index, ms);
                break;
            case TimelineGrip.End when video:
                SlideTimeline.TrimVideo(data, music, index,
                    slide.VideoStartMs, slide.VideoStartMs + ms - start);
                break;
            case TimelineGrip.End:
                SlideTimeline.SetDuration(data, music, index, ms - start);
                break;
        }
    }

    /// <summary>The gap between slides that <paramref name="ms"/> is nearest.</summary>
    public static int DropIndex(TimelineLayout layout, double ms)
    {
        int drop = 0;
        for (int i = 1; i <= layout.Starts.Count; i++)
            if (Math.Abs(EdgeAt(layout, i) - ms) < Math.Abs(EdgeAt(layout, drop) - ms)) drop = i;
        return drop;
    }

    private static long EdgeAt(TimelineLayout layout, int i) => i < layout.Starts.Count
        ? layout.Starts[i]
        : layout.Starts.Count == 0 ? 0
            : layout.Starts[^1] + layout.Durations[^1];

    /// <summary>
    /// Moves an unlocked slide to the gap at <paramref name="dropIndex"/> and settles once at
    /// the drop. The first slide stays put when the one after it is locked. Returns where the
    /// slide ended up.
    /// </summary>
    public static int Move(PresentationData data, MusicMap music, int from, int dropIndex)
    {
        var slides = data.Slides;
        // Dropping into either gap next to her leaves her where she is.
        if (slides[from].Locked || dropIndex == from || dropIndex == from + 1) return from;
        // The first slide in front of a locked one is not moved, so what comes first before the
        // anchor stays there.
        if (from == 0 && slides.Count > 1 && slides[1].Locked) return from;

        var slide = slides[from];
        slides.RemoveAt(from);
        // Removing her first shifts later gaps down by one.
        int to = dropIndex > from ? dropIndex - 1 : dropIndex;
        slides.Insert(to, slide);
        SlideTimeline.Settle(data, music);
        return to;
    }
}
