namespace ZALNEVIK.Core.Presentations;

/// <summary>The slice of the track the timeline shows, and how it was seen.</summary>
public sealed class TimelineView
{
    /// <summary>The closest the learner can look: five milliseconds a pixel.</summary>
    public const double MinMsPerPx = 5;
    private static readonly long[] Ticks =
        [1_000, 2_000, 5_000, 10_000, 15_000, 30_000, 60_000,
         120_000, 300_000, 600_000, 1_200_000, 1_800_000, 3_600_000];

    public double StartMs { get; private set; }
    public double MsPerPx { get; private set; } = 1000;
    /// <summary>
    /// Set while the view shows the whole file; any zoom clears it and ShowAll sets it again.
    /// </summary>
    private bool _auto = true;
    public bool Following { get; private set; } = true;
    public double Width { get; private set; } = 1;
    public long TotalMs { get; private set; } = 1000;

    public double SpanMs => Width * MsPerPx;
    /// <summary>Zooming in stops at <see cref="MinMsPerPx"/>; out at the whole file, never below.</summary>
    private double MaxMsPerPx => Math.Max(MinMsPerPx, TotalMs / Width);

    public double X(double ms) => (ms - StartMs) / MsPerPx;
    public double Ms(double x) => StartMs + x * MsPerPx;

    /// <summary>
    /// Another width, maybe another length: still fitting resizes to stay fitting, zoom and
    /// scroll survive a resize and a quiet grow. The zoom may not come out past what the new
    /// total can show.
    /// </summary>
    public void Resize(double width, long totalMs)
    {
        Width = width > 1 ? width : 1;
        // Totals under one second are treated as one second so the scale never falls to zero.
        TotalMs = Math.Max(1000, totalMs);
        if (_auto) ShowAll();
        else { MsPerPx = Math.Clamp(MsPerPx, MinMsPerPx, MaxMsPerPx); Clamp(); }
    }

    public void ShowAll()
    {
        _auto = true;
        MsPerPx = MaxMsPerPx;
        StartMs = 0;
        Following = true;
    }

    /// <summary>Keeps <paramref name="x"/> where it is while the scale changes around it.</summary>
    public void ZoomAt(double x, double factor)
    {
        _auto = false;
        Following = false;
        double at = Ms(x);
        MsPerPx = Math.Clamp(MsPerPx / factor, MinMsPerPx, MaxMsPerPx);
        StartMs = at - x * MsPerPx;
        Clamp();
    }

    public void ScrollBy(double px) => ScrollTo(StartMs + px * MsPerPx);
    public void ScrollTo(double startMs)
    {
        StartMs = startMs;
        Clamp();
        Following = false;
    }

    /// <summary>
    /// The cursor is followed until the learner takes the view, and following starts again
    /// once the cursor is back in view. While following, a cursor that leaves the view puts
    /// the view just ahead of it, so playback does not run off to the right.
    /// </summary>
    public void Follow(long cursorMs)
    {
        // Following resumes only when the cursor is inside the first 90 percent of the view.
        if (!Following && cursorMs >= StartMs && cursorMs <= StartMs + SpanMs * 0.9)
            Following = true;
        if (Following && (cursorMs < StartMs || cursorMs > StartMs + SpanMs * 0.9))
        {
            // The cursor is placed 10 percent in, leaving room ahead of it as playback runs.
            StartMs = cursorMs - SpanMs * 0.1;
            Clamp();
        }
    }

    /// <summary>Brings a span into view when none of it is showing; the view stops following.</summary>
    public void Reveal(double fromMs, double toMs)
    {
        // A span that shows even partly is left alone, so the view does not jump.
        if (toMs > StartMs && fromMs < StartMs + SpanMs) return;
        StartMs = fromMs - SpanMs * 0.1;
        Clamp();
        Following = false;
    }

    /// <summary>
    /// The stop nearest <paramref name="ms"/> within <paramref name="px"/>. Snapping lets the
    /// learner set a moment without zooming all the way in.
    /// </summary>
    public double Snap(double ms, IEnumerable<double> targets, double px = 8)
    {
        double at = ms;
        double tolerance = px * MsPerPx;
        foreach (double target in targets)
            if (Math.Abs(target - ms) <= tolerance)
            {
                // The tolerance shrinks to each match, so the nearest target wins; on a tie the
                // first one stays.
                tolerance = Math.Abs(target - ms);
                at = target;
            }
        return at;
    }

    /// <summary>The finest ruler tick that still leaves room between marks.</summary>
    public long TickMs =>
        Ticks.FirstOrDefault(t => t / MsPerPx >= 64, Ticks[^1]);
    /// <summary>
    /// The start never goes below zero nor past where the view would run beyond the end of the
    /// file.
    /// </summary>
    private void Clamp() => StartMs = Math.Clamp(StartMs, 0, Math.Max(0, TotalMs - SpanMs));
}
