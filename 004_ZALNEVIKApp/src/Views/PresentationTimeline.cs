using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ZALNEVIK.App.ViewModels;
using ZALNEVIK.Core.Presentations;

namespace ZALNEVIK.App.Views;

/// <summary>The whole-presentation overview: songs as labelled bands, lyric lines below the line, slides as thumbnails.</summary>
public sealed class PresentationTimeline : FrameworkElement
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(TimelineData), typeof(PresentationTimeline),
            new PropertyMetadata(null, (d, _) => ((PresentationTimeline)d).Relayout()));

    public static readonly DependencyProperty CursorMsProperty =
        DependencyProperty.Register(nameof(CursorMs), typeof(long), typeof(PresentationTimeline),
            new PropertyMetadata(-1L, (d, e) => ((PresentationTimeline)d).MoveCursor((long)e.NewValue)));


    private static readonly FontFamily Icons = new("Segoe MDL2 Assets");

    /// <summary>
    /// Frozen brushes can be shared across every render without being copied each time.
    /// </summary>
    private static readonly Brush Shade = Frozen(new SolidColorBrush(Color.FromArgb(0xA0, 0, 0, 0)));

    private static readonly Brush Faint = Frozen(new SolidColorBrush(Color.FromArgb(0x73, 0xFF, 0xFF, 0xFF)));

    private const double RulerH = 18, SongsH = 20, TextH = 30, Gap = 4;
    private const double SlidesTop = RulerH + SongsH + TextH + Gap;
    private const double GripPx = 5;
    private const double DragPx = 3;
    private const double RepeatOpacity = 0.3;

    private Press? _press;
    /// <summary>
    /// The start, scale, total and width last reported through ViewChanged.
    /// </summary>
    private (double, double, long, double) _shownView;

    /// <summary>Where a song-drag would land right now (slide index), or -1.</summary>
    private int _dropIndex = -1;

    private readonly TimelineView _view = new();

    private HashSet<SlideViewModel> _selected = [];

    /// <summary>The playhead's x at the last draw, or NaN while it is off screen or unset.</summary>
    private double _cursorX = double.NaN;

    public PresentationTimeline()
    {
        ClipToBounds = true;
        Focusable = true;
        FocusVisualStyle = null;
    }

    public TimelineData? Data
    {
        get => (TimelineData?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    /// <summary>
    /// Where the player's head is, or <c>-1</c> for "not playing".
    /// </summary>
    public long CursorMs
    {
        get => (long)GetValue(CursorMsProperty);
        set => SetValue(CursorMsProperty, value);
    }

    /// <summary>A slide (by thumbnail) was clicked, with any modifier keys held.</summary>
    public event Action<SlideViewModel, ModifierKeys>? SlideClicked;

    /// <summary>A slide's lock button was clicked.</summary>
    public event Action<SlideViewModel>? LockClicked;

    /// <summary>A drag on a start or end grip got past the dead zone.</summary>
    public event Action<SlideViewModel, TimelineGrip>? DragStarted;

    /// <summary>The pointer moved past the dead zone with the grip held.</summary>
    public event Action<long>? Dragged;

    /// <summary>The gesture ended or was lost — always, exactly once with <see cref="DragStarted"/>.</summary>
    public event Action? DragEnded;

    /// <summary>A song was dropped; the second is the slide index to insert before.</summary>
    public event Action<SlideViewModel, int>? SlideDropped;

    /// <summary>The strip was clicked at ruler height: where the playhead should go.</summary>
    public event Action<long>? CursorPlaced;

    public IReadOnlyCollection<SlideViewModel> Selected
    {
        set
        {
            // The set is copied, so later changes to the caller's collection do not reach the
            // strip until it is assigned again.
            _selected = new HashSet<SlideViewModel>(value);
            InvalidateVisual();
        }
    }

    public TimelineView View => _view;

    /// <summary>Fires when the view changes without a resize: wheel, zoom, Reveal, the timebar.</summary>
    public event Action? ViewChanged;

    private void Redraw()
    {
        InvalidateVisual();
        var shown = (_view.StartMs, _view.MsPerPx, _view.TotalMs, _view.Width);
        // ViewChanged fires only when start, scale, total or width differ from the last reported
        // view; plain repaints such as a selection or hover change stay silent.
        if (shown == _shownView) return;
        _shownView = shown;
        ViewChanged?.Invoke();
    }

    public void ShowAll()
    {
        _view.ShowAll();
        Redraw();
    }

    public void ScrollTo(double startMs)
    {
        _view.ScrollTo(startMs);
        Redraw();
    }

    /// <summary>Scrolls a slide into sight.</summary>
    public void Reveal(SlideViewModel slide)
    {
        if (Data is not { } data) return;
        var i = IndexOf(data, slide);
        if (i < 0) return;
        _view.Reveal((double)data.Layout.Starts[i], data.Layout.Starts[i] + data.Layout.Durations[i]);
        Redraw();
    }

    private static int IndexOf(TimelineData data, SlideViewModel slide)
    {
        var index = -1;
        // The scan does not stop early, so if a slide appears twice the last index wins.
        for (var i = 0; i < Count(data); i++) if (ReferenceEquals(data.Slides[i], slide)) index = i;
        return index;
    }

    /// <summary>
    /// Slides and layout starts may differ in length; every loop stays within the shorter of the
    /// two.
    /// </summary>
    private static int Count(TimelineData data) => Math.Min(data.Slides.Count, data.Layout.Starts.Count);

    private void Relayout()
    {
        // A drag owns the pointer's time; sliding the timeline under it would silently shift the NEXT press,
        // which is what you are about to click.
        if (_press is not { Dragging: true })
            _view.Resize(ActualWidth, Data?.EndMs ?? 0);
        Redraw();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        Relayout();
    }

    private void MoveCursor(long ms)
    {
        var old = _view.StartMs;
        if (ms >= 0) _view.Follow(ms);
        var x = ms < 0 ? double.NaN : Math.Round(_view.X(ms));
        // Skip the redraw while the rounded playhead x is unchanged and Follow did not scroll, so
        // a cursor updated many times per second only repaints when a pixel actually moves.
        if (x.Equals(_cursorX) && old == _view.StartMs) return;
        Redraw();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // A wheel notch reports 120. With Ctrl held, each notch zooms by a factor of 1.2 around
        // the pointer; otherwise each notch scrolls by 60, and rolling forward scrolls toward
        // earlier times.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            _view.ZoomAt(e.GetPosition(this).X, Math.Pow(1.2, e.Delta / 120.0));
        else
            _view.ScrollBy(-e.Delta / 120.0 * 60);
        Redraw();
        e.Handled = true;
    }

    /// <summary>The slide under the pointer and, in the grip zones, the edge near it.</summary>
    private (int Index, TimelineGrip Grip) HitAt(TimelineData data, Point p)
    {
        if (p.Y < SlidesTop) return (-1, TimelineGrip.None);
        var slides = new List<Slide>();
        slides.AddRange(data.Slides.Take(Count(data)).Select(s => s.Model));
        // The grip tolerance is 5 px turned into milliseconds at the current zoom, so grips stay
        // the same width on screen at any zoom level.
        return TimelineEdit.Hit(slides, data.Layout, _view.Ms(p.X), GripPx * _view.MsPerPx);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        if (Data is not { } data) return;
        e.Handled = true;
        Focus();

        if (p.Y < SlidesTop)
        {
            // A click left of time zero still places the playhead, at 0.
            CursorPlaced?.Invoke((long)Math.Round(Math.Max(0, _view.Ms(p.X))));
            return;
        }

        var (index, grip) = HitAt(data, p);
        if (index < 0) return;

        var onLock = LockRect(data, index) is { } lock_ && lock_.Contains(p);
        _press = new Press(p, data.Slides[index], onLock ? TimelineGrip.None : grip, onLock, Keyboard.Modifiers,
            SnapTargets(data, index, grip));
        CaptureMouse();
    }

    /// <summary>
    /// The instants a grip reaches for: every line's start, the playhead, and every slide edge except the one
    /// being moved.
    /// </summary>
    private double[] SnapTargets(TimelineData data, int index, TimelineGrip grip)
    {
        var layout = data.Layout;
        var own = grip == TimelineGrip.Start
            ? layout.Starts[index]
            : layout.Starts[index] + layout.Durations[index];
        var targets = new List<double>(data.Lines.Select(x => (double)x.FromMs));
        if (CursorMs >= 0) targets.Add(CursorMs);
        targets.AddRange(layout.Starts.Select(x => (double)x).Where(x => x != own));
        targets.AddRange(layout.Starts.Zip(layout.Durations, (a, b) => (double)(a + b)).Where(x => x != own));
        return targets.ToArray();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        if (Data is not { } data) return;

        if (_press is not { } press)
        {
            var grip = HitAt(data, p).Grip;
            Cursor = grip is TimelineGrip.Start or TimelineGrip.End ? Cursors.SizeWE : null;
            return;
        }

        if (!press.Dragging)
        {
            // A press with no grip, including one on the lock button, never becomes a drag, so it
            // always ends as a click. Movement under 3 px also stays a click.
            if (press.Grip == TimelineGrip.None || (p - press.At).Length < DragPx) return;
            press.Dragging = true;
            // A body drag moves a song and gets no DragStarted; its result is reported through
            // SlideDropped on release instead.
            if (press.Grip != TimelineGrip.Body) DragStarted?.Invoke(press.Slide, press.Grip); // the model owes one End
        }

        var rawMs = Math.Max(0, _view.Ms(p.X));
        if (press.Grip == TimelineGrip.Body)
        {
            // Dropping in the middle of a slide is meaningless; a drop always fits somewhere.
            _dropIndex = TimelineEdit.DropIndex(data.Layout, rawMs);
            InvalidateVisual();
            return;
        }

        var snap = !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) &&
                   (press.Grip != TimelineGrip.Start || !press.Slide.IsVideo);
        // Snap is given 8 as its reach alongside the candidate instants collected when the press
        // began.
        Dragged?.Invoke((long)Math.Round(snap ? _view.Snap(rawMs, press.Targets, 8) : rawMs));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_press is not { } press) return;
        // Clear the press before releasing capture: ReleaseMouseCapture raises LostMouseCapture,
        // and with the press already null that handler returns at once, so DragEnded is raised
        // once, not twice.
        _press = null;
        ReleaseMouseCapture();
        e.Handled = true;

        if (!press.Dragging)
        {
            if (press.OnLock) LockClicked?.Invoke(press.Slide);
            else SlideClicked?.Invoke(press.Slide, press.Keys);
        }
        else if (press.Grip == TimelineGrip.Body)
        {
            var index = _dropIndex;
            _dropIndex = -1;
            SlideDropped?.Invoke(press.Slide, index);
        }
        else DragEnded?.Invoke();

        // Resize was held back while dragging, so catch up on any size or data change that arrived
        // during the gesture.
        Relayout();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_press is not { } press) return;
        _press = null;
        _dropIndex = -1;
        // Only grip drags raised DragStarted, so only they owe a DragEnded; a body drag or an
        // undragged press ends without one.
        if (press.Dragging && press.Grip is TimelineGrip.Start or TimelineGrip.End) DragEnded?.Invoke();
        Relayout();
    }

    /// <summary>The lock button's hit area in visible time: inside the slide's own band, or not at all.</summary>
    private Rect? LockRect(TimelineData data, int i)
    {
        var start = data.Layout.Starts[i];
        if (Visible(start, start + data.Layout.Durations[i], ActualWidth) is not { } r) return null;
        // A slide entered before the view is clipped at its left edge; its own middle is still on screen.
        var right = Math.Min(r.X + r.Width, ActualWidth);
        // No lock button when under 40 px of the slide is on screen, matching the width at which
        // the lock glyph is drawn.
        return right - Math.Max(r.X, 0) < 40 ? null : new Rect(right - SongsH, SlidesTop + 2, RulerH, RulerH);
    }

    private Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

    private static Brush Frozen(Brush b)
    {
        b.Freeze();
        return b;
    }

    private void Text(DrawingContext dc, string text, double x, double y, Brush brush, double size,
        double? maxWidth = null, FontFamily? font = null, bool bold = false)
    {
        // Text is skipped when less than 8 px of width is available, and for null or empty
        // strings.
        if (maxWidth is < 8 || string.IsNullOrEmpty(text)) return;
        var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(font ?? TextElement.GetFontFamily(this), FontStyles.Normal,
                bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        if (maxWidth is { } width) ft.MaxTextWidth = width;
        dc.DrawText(ft, new Point(x, y));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // A transparent fill makes the whole strip hit-testable, so wheel and click events still
        // arrive where nothing is drawn.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));       // keeps wheel/click on empty strip
        // Reset first, so an early return leaves the playhead marked as not shown.
        _cursorX = double.NaN;
        if (Data is not { } data || w <= 0) return;

        var ink = Res("Ink");
        var inkDim = Res("InkDim");
        var card = Res("Card");
        var rail = new Pen(Res("Rail"), 1);

        var visibleEnd = _view.Ms(w);

        // ---- ruler ----------------------------------------------------------
        var faint = new Pen(Res("InkFaint"), 1);
        var tick = _view.TickMs;
        // Start at the tick at or before the view's start, so a label that begins just off the
        // left edge still shows. With StartMs 12345 and a 5000 ms tick, the first tick is at
        // 10000.
        for (long t = (long)(_view.StartMs / tick) * tick; t <= visibleEnd; t += tick)
        {
            // The half-pixel offset puts a 1 px line on one pixel column instead of blurring it
            // across two.
            var x = Math.Round(_view.X(t)) + 0.5;
            dc.DrawLine(faint, new Point(x, RulerH - 5), new Point(x, RulerH));
            Text(dc, TimeText.Format(t), x + 3, 1, inkDim, 10);
        }

        // ---- songs (top row): labelled bands with gaps ----------------------
        var music = data.Music;
        for (var i = 0; i < music.Songs.Count; i++)
        {
            if (Visible(music.StartOf(i), music.EndOf(i), w) is not { } r) continue;
            var band = new Rect(r.X, RulerH, r.Width, RulerH);
            dc.DrawRectangle(card, rail, band);
            Text(dc, data.SongNames[i], Math.Max(band.X, 0) + 4, SongsH, ink, 11,
                Math.Min(band.Right, w) - Math.Max(band.X, 0) - 8);
            // The gap runs from the previous song's end to this song's start. Visible returns null
            // when they touch or overlap, so only a real gap is shaded.
            if (i > 0 && Visible(music.EndOf(i - 1), music.StartOf(i), w) is { } gap)
                dc.DrawRectangle(Res("SignalSoft"), null, new Rect(gap.X, RulerH, gap.Width, RulerH));
        }

        // ---- lyric lines: one outline, two lanes when lines overlap ----------
        foreach (var line in data.Lines)
        {
            if (Visible(line.FromMs, line.ToMs, w) is not { } outer) continue;
            var laneH = 28d;
            var lane = RulerH + SongsH;
            // When a line shares the space, the 28 px lane is split into two 14 px lanes;
            // odd-numbered songs take the lower one.
            if (line.Shared) { laneH /= 2; if (line.Song % 2 == 1) lane += laneH; }
            var box = new Rect(outer.X, lane, outer.Width, laneH);
            dc.DrawRectangle(null, rail, box);
            Text(dc, line.Text, Math.Max(box.X, 0) + 3, lane + (laneH - 13) / 2, ink, line.Shared ? 9 : 11,
                Math.Min(box.Right, w) - Math.Max(box.X, 0) - 6);
        }

        // ---- slides (bottom row) ----------------------------------------------
        DrawSlides(dc, data, w, Math.Max(10, h - SlidesTop), card, rail);

        // Held-back regions: untrusted, not empty.
        foreach (var issue in data.Layout.Issues)
        {
            if (issue.Kind is not (TimelineIssueKind.Overfull or TimelineIssueKind.Underfull)) continue;
            if (Visible(issue.FromMs, issue.ToMs, w) is not { } r) continue;
            dc.PushOpacity(0.35);
            dc.DrawRectangle(Res("Err"), null, new Rect(r.X, SlidesTop, r.Width, Math.Max(10, h - SlidesTop)));
            dc.Pop();
        }

        // Where the dragged song would land: the same boundary the drop commits to.
        if (_dropIndex >= 0 && data.Layout.Starts.Count > 0)
        {
            // An index past the last slide means "append", so the marker sits at the end of the
            // last slide.
            var at = _dropIndex >= data.Layout.Starts.Count
                ? data.Layout.Starts[^1] + data.Layout.Durations[^1]
                : data.Layout.Starts[_dropIndex];
            var x = Math.Round(_view.X(at));
            dc.DrawLine(new Pen(Res("Signal"), 3), new Point(x, SlidesTop - 2), new Point(x, h));
        }

        // empty-slide end of presentation: dashed end line
        if (music.EndMs > 0 && music.EndMs <= visibleEnd)
        {
            var x = Math.Round(_view.X(music.EndMs)) + 0.5;
            dc.DrawLine(new Pen(inkDim, 1) { DashStyle = DashStyles.Dash },
                new Point(x, 0), new Point(x, h));
        }

        if (CursorMs >= 0)
        {
            _cursorX = Math.Round(_view.X(CursorMs));
            if (_cursorX >= 0 && _cursorX <= w)
                dc.DrawLine(new Pen(Res("Err"), 2), new Point(_cursorX, 0), new Point(_cursorX, h));
        }
    }

    /// <summary>The screen span of a time range, or null when wholly off screen.</summary>
    private Rect? Visible(double fromMs, double toMs, double w)
    {
        var l = _view.X(fromMs);
        var r = _view.X(toMs);
        // A span with zero or negative length, or one wholly outside the width, gets nothing
        // drawn.
        if (r < 0 || l > w || r <= l) return null;
        // Clamp only for drawing.
        l = Math.Max(l, -2);
        r = Math.Min(r, w + 2);
        // The width is at least 1 px, so a very short range still shows up.
        return new Rect(Math.Round(l) + 0.5, 0, Math.Max(1, Math.Round(r) - Math.Round(l)), 0);
    }

    /// <summary>
    /// Every slide at its own start named by the shared layout — which is the table the engine plays.
    /// </summary>
    private void DrawSlides(DrawingContext dc, TimelineData data, double w, double slideHeight, Brush card, Pen railPen)
    {
        var accent = new Pen(Res("Signal"), 2);
        var layout = data.Layout;
        for (var i = 0; i < Count(data); i++)
        {
            var start = layout.Starts[i];
            if (Visible(start, start + data.Layout.Durations[i], w) is not { } r) continue;
            var s = data.Slides[i];

            var band = new Rect(r.X, SlidesTop, r.Width, slideHeight);
            // This opacity is pushed before the clip and popped after the outline, so the pushes
            // and pops nest in the right order and the outline dims too.
            if (s.Missing) dc.PushOpacity(0.45);

            // Clip first, so the image may repeat itself past its slide.
            dc.PushClip(new RectangleGeometry(band));
            dc.DrawRectangle(s.IsMessage ? s.MessageFill : card, null, band);
            if (s.IsMessage) Text(dc, "Aa", band.X + 6, band.Y + 4, s.MessageForeground, 14, null, null, true);
            else if (s.Thumb is { Width: > 0, Height: > 0 } thumb)
            {
                // Tile width keeps the thumbnail's aspect ratio at the strip's height: a 160×90
                // image in a 72 px strip is 128 px wide.
                var width = slideHeight * thumb.Width / thumb.Height;
                var at0 = _view.X(start);
                // Index of the first whole repeat at or left of the visible edge, so off-screen
                // tiles are not drawn. With at0 = -250 and width = 100, floor(250 / 100) = 2 and
                // tiling starts at x = -50. Only when it is 0 is the full-opacity original in
                // view.
                var first = (int)Math.Max(0, Math.Floor((Math.Max(band.X, 0) - at0) / width));
                if (first == 0) dc.DrawImage(thumb, new Rect(at0, band.Y, width, slideHeight));
                dc.PushOpacity(RepeatOpacity);
                // Repeats start at copy 1 at the least, so the original at at0 is never drawn
                // again dimmed.
                for (var x = at0 + Math.Max(first, 1) * width; x < Math.Min(band.Right, w); x += width)
                    dc.DrawImage(thumb, new Rect(x, band.Y, width, slideHeight));
                dc.Pop();
            }

            // The first slide never gets a fade wedge. A fade narrower than 2 px is not drawn.
            var fadeW = i == 0 ? 0 : s.FadeInMs / _view.MsPerPx;
            if (fadeW >= 2)
            {
                var tri = new StreamGeometry();
                using (var g = tri.Open())
                {
                    g.BeginFigure(new Point(_view.X(start), band.Top), true, true);
                    g.LineTo(new Point(_view.X(start) + fadeW, band.Top), false, false);
                    g.LineTo(new Point(_view.X(start), band.Bottom), false, false);
                }
                tri.Freeze();
                dc.DrawGeometry(Shade, null, tri);
            }

            // name strip + glyphs — scrim so text survives over pictures
            var textLeft = Math.Max(band.X, 0);
            var textRight = Math.Min(band.Right, w);
            dc.DrawRectangle(Shade, null, new Rect(band.X, band.Bottom - 17, band.Width, 17));
            Text(dc, s.Name, textLeft + 4, band.Bottom - 16, Brushes.White, 11, textRight - textLeft - 8);
            if (!s.IsMessage)
                Text(dc, s.Glyph, textLeft + 4, band.Y + 4, Brushes.White, 11, null, Icons);
            // The lock glyph needs 40 px of visible band and the warning glyph 60 px, so the
            // glyphs drop out as the slide narrows instead of overlapping the name.
            if (textRight - textLeft >= 40)
                Text(dc, s.LockGlyph, Math.Min(band.Right, w) - 17, band.Y + 5,
                    s.Locked ? Brushes.White : Faint, 11, null, Icons);
            if (s.Warning != null && textRight - textLeft >= 60)
                Text(dc, "\uE7BA", Math.Min(band.Right, w) - 36, band.Y + 5, Res("Signal"), 11, null, Icons);

            // Pops the clip, so the selection outline below is not cut off at the band's edge.
            dc.Pop();

            dc.DrawRectangle(null, _selected.Contains(s) ? accent : railPen, band);
            if (s.Missing) dc.Pop();
        }
    }

    /// <summary>A press on the strip: where, on which slide and grip, and whether it has become a drag.</summary>
    private sealed record Press(Point At, SlideViewModel Slide, TimelineGrip Grip, bool OnLock, ModifierKeys Keys, double[] Targets)
    {
        public bool Dragging { get; set; }
    }
}
