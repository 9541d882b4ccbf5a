namespace ZALNEVIK.Core.Presentations;

/// <summary>
/// The one place that knows what a slide is worth. Anchored slides hold an instant and the
/// span between two of those instants gets shared out among whatever has no stake in time; a
/// song that came up short leaves dead air; hand-set slides are their own.
/// </summary>
public static class SlideTimeline
{
    /// <summary>
    /// A locked slide keeps her own length and a video's length comes from her file, so only
    /// unlocked non-video slides are given spare time first.
    /// </summary>
    internal static bool IsAbsorber(Slide s) =>
        !s.Locked && s.Kind != SlideKind.Video;

    public static TimelineLayout Settle(
        PresentationData data, MusicMap music, int origin = -1)
    {
        var slides = data.Slides;
        var issues = new List<TimelineIssue>();
        var starts = new long[slides.Count];
        var durs = new long[slides.Count];

        long carry = 0;
        // Each pass covers one run: a slide at lo followed by unlocked slides up to the next
        // locked one at hi; the last run has no target and keeps its natural lengths.
        for (int lo = 0; lo < slides.Count;)
        {
            int hi = lo + 1;
            while (hi < slides.Count && !slides[hi].Locked) hi++;
            long? target = hi < slides.Count
                ? Target(slides[hi], music, hi, issues) : null;

            if (target.HasValue)
            {
                // Positive span is room to fill, negative is overrun. Example: carry 10000, run
                // sums to 20000, target 25000 gives span -5000.
                long span = target.Value - (carry + SumMs(data, lo, hi));
                // Slides after the edited one give or take first, then those before it nearest
                // first, so the slide being edited keeps what was just set; the edited slide
                // herself is never in this order.
                int[] order = origin >= lo && origin < hi
                    ? [.. Enumerable.Range(origin + 1, hi - origin - 1),
                        .. Enumerable.Range(lo, origin - lo).Reverse()]
                    : Enumerable.Range(lo, hi - lo).Reverse().ToArray();

                // All spare time goes to the first absorber in order; with none, the gap stays and
                // is reported as underfull.
                if (span > 0)
                {
                    int fill = order.FirstOrDefault(i => IsAbsorber(slides[i]), -1);
                    if (fill >= 0) slides[fill].DurationMs = Ms(data, fill) + span;
                }
                if (span < 0)
                {
                    // Still-image slides give up time down to two seconds each before any video is
                    // cut; videos then go down to one second, and the edited slide is never cut
                    // here.
                    span += Shrink(data, order.Where(i => IsAbsorber(slides[i])),
                        -span, 2000L);
                    span += Shrink(data, Enumerable.Range(lo, hi - lo).Reverse()
                        .Where(i => i != origin && !slides[i].Locked
                            && slides[i].Kind == SlideKind.Video),
                        -span, PresentationTiming.MinSlideMs);
                }

                // Whatever could not be shared out is reported: overfull on the locked slide being
                // pushed, underfull on the last slide of the run.
                long end = carry + SumMs(data, lo, hi);
                if (end > target.Value)
                    issues.Add(new(TimelineIssueKind.Overfull, hi,
                        target.Value, end));
                else if (end < target.Value)
                    issues.Add(new(TimelineIssueKind.Underfull, hi - 1,
                        end, target.Value));
            }

            long start = carry;
            for (int i = lo; i < hi; i++)
            {
                starts[i] = start;
                start += durs[i] = Ms(data, i);
            }
            long natural = start;
            // A short run ends on the target anyway: the last slide's laid-out duration holds the
            // dead air, while her stored length is left as it was.
            if (target is not null && natural < target) { durs[hi - 1] += target.Value - start; start = target.Value; }
            carry = start;

            lo = hi;
        }

        for (int i = 0; i < slides.Count; i++)
        {
            // A locked slide whose song is missing keeps her stored start so the stake is not
            // lost; only a resolvable anchor gets the laid-out start.
            if (slides[i].Locked)
            {
                if (slides[i].AnchorKey is not { } k
                    || music.ToPresentation(k, slides[i].AnchorMs) is null) continue;
            }
            slides[i].StartMs = starts[i];
        }

        for (int i = 0; i < slides.Count; i++)
            if (slides[i].ShortenedFromMs > 0)
                issues.Add(new(TimelineIssueKind.VideoShortened, i,
                    starts[i] + Ms(data, i), starts[i] + slides[i].ShortenedFromMs));

        return new(starts, durs, issues);
    }

    public static TimelineLayout Lock(
        PresentationData data, MusicMap music, int index)
    {
        // The start is taken from a layout before locking, so locking never moves the slide.
        Anchor(data.Slides[index], Settle(data, music).Starts[index], music);
        return Settle(data, music);
    }

    public static TimelineLayout Unlock(
        PresentationData data, MusicMap music, int index)
    {
        data.Slides[index].Locked = false;
        data.Slides[index].AnchorKey = null;
        return Settle(data, music);
    }

    public static TimelineLayout LockAll(PresentationData data, MusicMap music) =>
        LockWhere(data, music, s => !s.Locked);

    public static TimelineLayout UnlockAll(PresentationData data, MusicMap music)
    {
        foreach (var s in data.Slides) { s.Locked = false; s.AnchorKey = null; }
        return Settle(data, music);
    }

    /// <summary>
    /// Upgrades anything carrying the old promise: a hand-set length becomes a song stake.
    /// </summary>
    public static TimelineLayout Upgrade(PresentationData data, MusicMap music)
    {
        var layout = LockWhere(data, music,
            s => s.ManualDuration && !s.Locked);
        foreach (var s in data.Slides) s.ManualDuration = false;
        return layout;
    }

    private static TimelineLayout LockWhere(PresentationData data, MusicMap music,
        Func<Slide, bool> which)
    {
        // All starts are read from one layout before any anchor is set, so earlier locks cannot
        // shift later slides' starts.
        var starts = Settle(data, music).Starts;
        for (int i = 0; i < data.Slides.Count; i++)
            if (which(data.Slides[i])) Anchor(data.Slides[i], starts[i], music);
        return Settle(data, music);
    }

    private static void Anchor(Slide s, long startMs, MusicMap music)
    {
        s.Locked = true;
        s.StartMs = startMs;
        // The anchor is kept only if the song moment maps back to exactly the same start;
        // otherwise the slide stays locked with no anchor and falls back to her stored start.
        if (music.ToSong(startMs) is var (song, songMs)
            && music.ToPresentation(song, songMs) == startMs)
        { s.AnchorKey = song; s.AnchorMs = songMs; }
        else { s.AnchorKey = null; s.AnchorMs = 0; }
    }

    // --- hand-set edits ----------------------------------------------------------

    /// <summary>
    /// Sets when this slide appears, keeping her old end where the timeline had it: the
    /// slide before is cut to the new gap and she takes up what is left up to her old end.
    /// A locked slide has no hand to set — her start is the song's.
    /// </summary>
    public static TimelineLayout? SetStart(
        PresentationData data, MusicMap music, int index, long startMs)
    {
        if (index < 1 || index >= data.Slides.Count || data.Slides[index].Locked) return null;

        var starts = Settle(data, music).Starts;
        long from = starts[index - 1];
        long was = starts[index] + Ms(data, index);
        // The slide before is given at least one second, so a drag past her start still leaves her
        // a second.
        long gap = Math.Max(startMs - from, 1000L);

        var before = data.Slides[index - 1];
        if (before.Kind == SlideKind.Video)
        {
            // A video before cannot run past the end of her file, so the gap may come out shorter
            // than asked.
            if (before.VideoLengthMs > 0) gap = Math.Min(gap,
                before.VideoLengthMs - before.VideoStartMs);
            before.VideoEndMs = before.VideoStartMs + gap;
        }
        else before.DurationMs = gap;

        var slide = data.Slides[index];
        if (slide.Kind != SlideKind.Video)
            slide.DurationMs = Math.Max(1000L, was - (from + gap));

        return SettleManual(data, music, index);
    }

    /// <summary>
    /// A slide's own length, for the types that have one — text, photo, QR, doodle. Video
    /// gets its length from the file, so it is not hers to say.
    /// </summary>
    public static TimelineLayout? SetDuration(
        PresentationData data, MusicMap music, int index, long ms)
    {
        if (data.Slides[index].Kind == SlideKind.Video) return null;
        data.Slides[index].DurationMs = Math.Max(1000L, ms);
        return SettleManual(data, music, index);
    }

    /// <summary>
    /// Cuts a video down to the part of the file that is wanted — a head and tail washed off,
    /// somewhere in the middle found.
    /// </summary>
    public static TimelineLayout? TrimVideo(
        PresentationData data, MusicMap music, int index,
        long videoStartMs, long videoEndMs)
    {
        var s = data.Slides[index];
        if (s.Kind != SlideKind.Video) return null;

        const long minMs = PresentationTiming.MinSlideMs;
        long start = Math.Max(0L, videoStartMs);
        if (s.VideoLengthMs > 0)
            start = Math.Min(start, Math.Max(0L, s.VideoLengthMs - minMs));
        // whichever edge holds still does, even when the other hit its stop
        if (start != s.VideoStartMs)
            start = Math.Max(0L, Math.Min(start, videoEndMs - minMs));
        long end = Math.Max(videoEndMs, start + minMs);
        if (s.VideoLengthMs > 0) end = Math.Min(end, s.VideoLengthMs);

        s.VideoStartMs = start;
        s.VideoEndMs = end;
        s.ShortenedFromMs = 0;
        return SettleManual(data, music, index);
    }

    private static TimelineLayout SettleManual(
        PresentationData data, MusicMap music, int index)
    {
        // The first pass shares time around the edited slide; the second lays out without that
        // preference so the result matches any later plain settle.
        Settle(data, music, index);
        var layout = Settle(data, music);

        // one of her neighbours held still and met a stop: the other lets go rather than
        // leaving a hole or pushing a music slide off its song
        var slide = data.Slides[index];
        // The overfull issue for this run is reported on the next locked slide, so it is found
        // here to match.
        int nextLocked = index + 1;
        while (nextLocked < data.Slides.Count && !data.Slides[nextLocked].Locked) nextLocked++;
        long give = 0;
        foreach (var issue in layout.Issues)
            if (issue.Kind == TimelineIssueKind.Overfull && issue.SlideIndex == nextLocked)
                give = issue.FromMs - issue.ToMs;   // the span runs past the next locked slide; she gives back the overrun
            else if (issue.Kind == TimelineIssueKind.Underfull && issue.SlideIndex == index
                && slide.Kind != SlideKind.Video)
                give = issue.ToMs - issue.FromMs;   // she ends the span short of its target, so she takes up the room
        if (give != 0)
        {
            long wanted = Math.Max(1000L, Ms(data, index) + give);
            if (slide.Kind == SlideKind.Video) slide.VideoEndMs = slide.VideoStartMs + wanted;
            else slide.DurationMs = wanted;
            layout = Settle(data, music);
        }
        // A video that was cut and then given its time back clears her mark so no shortened
        // warning remains.
        if (slide.Kind != SlideKind.Video || slide.ShortenedFromMs == 0) return layout;
        slide.ShortenedFromMs = 0;
        return Settle(data, music);   // the stake ended up met; nothing to remember
    }

    // --- splitting ---------------------------------------------------------------

    /// <summary>
    /// Splits a video slide at a given moment: the rest gets its own slide as another pull
    /// from the same file, so nothing has to be copied, and it starts out unlocked, with no
    /// anchor and no text.
    /// </summary>
    public static TimelineLayout? Split(
        PresentationData data, MusicMap music, int index, long atMs)
    {
        var slide = data.Slides[index];
        if (slide.Kind != SlideKind.Video) return null;

        long length = Ms(data, index);
        // The split point is relative to the slide's laid-out start; both halves must keep at
        // least one second.
        long at = atMs - Settle(data, music).Starts[index];
        if (at < PresentationTiming.MinSlideMs
            || length - at < PresentationTiming.MinSlideMs) return null;

        var rest = slide.Clone();
        rest.VideoStartMs = slide.VideoStartMs + at;
        // The rest runs to the old end of the pull, measured from the original start.
        rest.VideoEndMs = slide.VideoStartMs + length;
        rest.Locked = false;
        rest.AnchorKey = null;
        rest.Text = null;
        slide.ShortenedFromMs = rest.ShortenedFromMs = 0;
        slide.VideoEndMs = slide.VideoStartMs + at;

        data.Slides.Insert(index + 1, rest);
        return Settle(data, music);
    }

    // --- change here -------------------------------------------------------------

    /// <summary>
    /// The slide after the one on screen starts at <paramref name="atMs"/>: the slide on
    /// screen is cut to reach it, and the next slide is then locked to that moment in the
    /// music, so a later pass cannot move it again.
    /// </summary>
    public static TimelineLayout? ChangeHere(
        PresentationData data, MusicMap music, int shownIndex, long atMs)
    {
        // The index named next is the slide after the one on screen; the first slide cannot be
        // given a start this way.
        int next = shownIndex + 1;
        if (next < 1 || next >= data.Slides.Count) return null;

        // what she has said about when she appears is discarded: the whole point is that
        // she appears when the music is here
        data.Slides[next].Locked = false;
        // Unlocking first lets SetStart act on a slide that was locked, since it refuses locked
        // slides.
        SetStart(data, music, next, atMs);
        return Lock(data, music, next);
    }

    // --- fill the gaps -----------------------------------------------------------

    /// <summary>
    /// Picture slides spread evenly across each span up to the next locked slide (or the end
    /// of the music), rounded down to tenths of a second and never under two seconds. Returns
    /// how many slides were changed.
    /// </summary>
    public static int FitPhotos(PresentationData data, MusicMap music)
    {
        var slides = data.Slides;
        var starts = Settle(data, music).Starts;
        int changed = 0;
        for (int lo = 0; lo < slides.Count;)
        {
            int hi = lo + 1;
            while (hi < slides.Count && !slides[hi].Locked) hi++;
            // The last run is spread up to the end of the music.
            long end = hi < slides.Count
                ? Target(slides[hi], music, hi, null) : music.EndMs;

            var photos = Enumerable.Range(lo, hi - lo)
                .Where(i => slides[i].Kind == SlideKind.Photo && !slides[i].Locked)
                .ToList();
            if (photos.Count > 0)
            {
                // what the other slides in the span already hold
                long holds = SumMs(data, lo, hi) - photos.Sum(i => Ms(data, i));
                // Example: 61000 free over 4 photos gives 15250, rounded down to 15200; never
                // under 2000 even if the run then overflows.
                long each = Math.Max(PresentationTiming.MinFitPhotoMs, (end - starts[lo] - holds) / photos.Count / 100 * 100);
                foreach (int i in photos) slides[i].DurationMs = each;
                changed += photos.Count;
            }
            lo = hi;
        }
        Settle(data, music);
        return changed;
    }

    // --- the shared mechanics ----------------------------------------------------

    private static long Ms(PresentationData data, int index) =>
        PresentationTiming.SlideMs(data.Slides[index], data.Settings);

    private static long SumMs(PresentationData data, int from, int to) =>
        Enumerable.Range(from, to - from).Sum(i => Ms(data, i));

    private static long Target(
        Slide s, MusicMap music, int index, List<TimelineIssue>? issues)
    {
        if (s.AnchorKey is not { } key) return s.StartMs;
        if (music.ToPresentation(key, s.AnchorMs) is { } ms) return ms;
        issues?.Add(new(TimelineIssueKind.MissingSong, index, s.StartMs, s.StartMs, key));
        return s.StartMs;
    }

    /// <summary>Takes ms out of slides in the given order, each down to no less than the minimum.</summary>
    private static long Shrink(PresentationData data, IEnumerable<int> order,
        long needMs, long minMs)
    {
        long got = 0;
        foreach (int idx in order)
        {
            if (got >= needMs) break;
            long ms = Ms(data, idx);
            // A slide already at or under the minimum gives nothing and is skipped.
            long take = Math.Min(ms - minMs, needMs - got);
            if (take <= 0) continue;
            var slide = data.Slides[idx];
            if (slide.Kind == SlideKind.Video)
            {
                // Only the first cut records the full length, so the warning shows how long the
                // video was before any shrinking.
                if (slide.ShortenedFromMs == 0) slide.ShortenedFromMs = ms;
                slide.VideoEndMs = slide.VideoStartMs + ms - take;
            }
            else slide.DurationMs = ms - take;
            got += take;
        }
        return got;
    }
}
