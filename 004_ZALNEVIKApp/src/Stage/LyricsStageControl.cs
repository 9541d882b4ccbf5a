/*
 * Draws the whole lyrics stage in OnRender, recomputing every position from the dependency
 * properties and the clock's time on each pass instead of keeping child elements. The frame
 * clock's Tick only invalidates the visual. It is subscribed only while the control is loaded, so
 * an unloaded stage leaves no handler on the clock. Every appearance property is registered to
 * affect rendering, so a changed setting redraws at once. The mouse handlers move or resize the
 * chord frame, write it back through a two-way binding and raise an event when a drag ends, while
 * chord placements, the sharps-or-flats choice and frozen brushes are cached across frames.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.App.Stage;

/// <summary>
/// The lyrics on the stage: a window of <see cref="LyricsLines"/> lines around the one being sung,
/// the sung part of each line painted over in the highlight (or its duet voice's) colour as the
/// <see cref="Clock"/> moves, the song info at the start and the lead-in countdown before a long
/// gap. With chords on, each line carries its chord names above the syllables they land on, and
/// the chords sounding between lines show in the <see cref="ChordFrame"/>, which the user drags
/// (or resizes from its lower right corner) with the mouse.
/// </summary>
public sealed class LyricsStageControl : FrameworkElement
{
    /// <summary>
    /// Takes the property type from T, so each plain setting below needs only a name and a default;
    /// AffectsRender makes every new value run OnRender again.
    /// </summary>
    private static DependencyProperty Register<T>(string name, T value) =>
        DependencyProperty.Register(name, typeof(T), typeof(LyricsStageControl),
            new FrameworkPropertyMetadata(value, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Ticks while loaded only, like <see cref="SongProgressBar"/>.</summary>
    public static readonly DependencyProperty ClockProperty = DependencyProperty.Register(nameof(Clock), typeof(FrameClock), typeof(LyricsStageControl),
        new PropertyMetadata(null, (d, e) =>
        {
            var c = (LyricsStageControl)d;
            // Removing the handler from the old clock is harmless even if it was never added,
            // because removing an absent delegate does nothing.
            if (e.OldValue is FrameClock old) old.Tick -= c.OnTick;
            // Hooks the new clock only when loaded; before loading, the Loaded handler hooks
            // whichever clock is set by then, so the handler is never added twice.
            if (c.IsLoaded && e.NewValue is FrameClock clock) clock.Tick += c.OnTick;
        }));
    /// <summary>
    /// The empty-list defaults let OnRender and OnTick read Lines.Count and Chords.Count without
    /// null checks.
    /// </summary>
    public static readonly DependencyProperty LinesProperty = Register<IReadOnlyList<LyricLineData>>(nameof(Lines), []);
    public static readonly DependencyProperty ChordsProperty = Register<IReadOnlyList<ChordEvent>>(nameof(Chords), []);
    public static readonly DependencyProperty SyncOffsetMsProperty = Register(nameof(SyncOffsetMs), 0L);
    public static readonly DependencyProperty TransposeProperty = Register(nameof(Transpose), 0);
    public static readonly DependencyProperty SongTitleProperty = Register<string?>(nameof(SongTitle), null);
    public static readonly DependencyProperty SongArtistProperty = Register<string?>(nameof(SongArtist), null);
    public static readonly DependencyProperty ShowSongInfoProperty = Register(nameof(ShowSongInfo), false);
    public static readonly DependencyProperty SongInfoSecondsProperty = Register(nameof(SongInfoSeconds), 0);
    /// <summary>
    /// OnRender clamps these steps to 1..9, and each step adds 1.5 % of the stage height to the
    /// lyric size.
    /// </summary>
    public static readonly DependencyProperty FontScaleProperty = Register(nameof(FontScale), 3);
    public static readonly DependencyProperty LiveFontScaleProperty = Register(nameof(LiveFontScale), 2);
    public static readonly DependencyProperty LiveLyricsProperty = Register(nameof(LiveLyrics), LiveLyricsModes.Off);
    public static readonly DependencyProperty LargeLyricsFontProperty = Register(nameof(LargeLyricsFont), true);
    public static readonly DependencyProperty LyricsFontProperty = Register(nameof(LyricsFont), new FontFamily("Segoe UI"));
    public static readonly DependencyProperty LyricsCaseProperty = Register(nameof(LyricsCase), "AsIs");
    /// <summary>
    /// OnRender treats values below 1 as 1 row.
    /// </summary>
    public static readonly DependencyProperty LyricsLinesProperty = Register(nameof(LyricsLines), 4);
    public static readonly DependencyProperty ScrollingLyricsProperty = Register(nameof(ScrollingLyrics), false);
    public static readonly DependencyProperty HighlightCurrentLineProperty = Register(nameof(HighlightCurrentLine), false);
    public static readonly DependencyProperty SmoothWipeProperty = Register(nameof(SmoothWipe), false);
    public static readonly DependencyProperty DissolveProperty = Register<DissolveOptions?>(nameof(Dissolve), null);
    public static readonly DependencyProperty BackgroundColorProperty = Register(nameof(BackgroundColor), "#000000");
    public static readonly DependencyProperty TextColorProperty = Register<string?>(nameof(TextColor), null);
    public static readonly DependencyProperty CurrentLineColorProperty = Register<string?>(nameof(CurrentLineColor), null);
    public static readonly DependencyProperty SungLineColorProperty = Register<string?>(nameof(SungLineColor), null);
    /// <summary>
    /// The same colour is the fallback OnRender uses when this one cannot be read.
    /// </summary>
    public static readonly DependencyProperty HighlightColorProperty = Register(nameof(HighlightColor), "#F97316");
    /// <summary>
    /// A voice slot beyond the end of this list falls back to DuetColors.Defaults for that slot.
    /// </summary>
    public static readonly DependencyProperty VoiceColorsProperty = Register<IReadOnlyList<string>>(nameof(VoiceColors), DuetColors.Defaults);
    public static readonly DependencyProperty TitleColorProperty = Register<string?>(nameof(TitleColor), null);
    public static readonly DependencyProperty ArtistColorProperty = Register<string?>(nameof(ArtistColor), null);
    public static readonly DependencyProperty LeadInColorProperty = Register<string?>(nameof(LeadInColor), null);
    /// <summary>
    /// Compared in OnRender against the gap in milliseconds, so 2 means a gap longer than 2000 ms.
    /// </summary>
    public static readonly DependencyProperty LeadInThresholdSecondsProperty = Register(nameof(LeadInThresholdSeconds), 2);
    public static readonly DependencyProperty LeadInLabelProperty = Register<string?>(nameof(LeadInLabel), null);
    public static readonly DependencyProperty ChordColorProperty = Register<string?>(nameof(ChordColor), null);
    public static readonly DependencyProperty ChordsModeProperty = Register(nameof(ChordsMode), "Off");
    public static readonly DependencyProperty ChordNotationProperty = Register(nameof(ChordNotation), ChordNotations.Letters);
    /// <summary>
    /// Binds two-way by default, so a drag that sets ChordFrame writes the new frame back to its
    /// source.
    /// </summary>
    public static readonly DependencyProperty ChordFrameProperty = DependencyProperty.Register(nameof(ChordFrame), typeof(ChordFrame), typeof(LyricsStageControl),
        new FrameworkPropertyMetadata(ChordFrame.Default, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty IsPcScreenProperty = Register(nameof(IsPcScreen), false);
    /// <summary>
    /// In capture the chord frame and chord names are never drawn, and LiveLyricsModes gets this
    /// flag to choose the font scale.
    /// </summary>
    public static readonly DependencyProperty IsCaptureProperty = Register(nameof(IsCapture), false);

    public FrameClock? Clock { get => (FrameClock?)GetValue(ClockProperty); set => SetValue(ClockProperty, value); }
    public IReadOnlyList<LyricLineData> Lines { get => (IReadOnlyList<LyricLineData>)GetValue(LinesProperty); set => SetValue(LinesProperty, value); }
    public IReadOnlyList<ChordEvent> Chords { get => (IReadOnlyList<ChordEvent>)GetValue(ChordsProperty); set => SetValue(ChordsProperty, value); }
    /// <summary>The song's lyrics offset: lyric time = clock time + offset.</summary>
    public long SyncOffsetMs { get => (long)GetValue(SyncOffsetMsProperty); set => SetValue(SyncOffsetMsProperty, value); }
    /// <summary>Semitones the chord names are transposed by (the song's pitch).</summary>
    public int Transpose { get => (int)GetValue(TransposeProperty); set => SetValue(TransposeProperty, value); }
    public string? SongTitle { get => (string?)GetValue(SongTitleProperty); set => SetValue(SongTitleProperty, value); }
    public string? SongArtist { get => (string?)GetValue(SongArtistProperty); set => SetValue(SongArtistProperty, value); }
    public bool ShowSongInfo { get => (bool)GetValue(ShowSongInfoProperty); set => SetValue(ShowSongInfoProperty, value); }
    public int SongInfoSeconds { get => (int)GetValue(SongInfoSecondsProperty); set => SetValue(SongInfoSecondsProperty, value); }
    public int FontScale { get => (int)GetValue(FontScaleProperty); set => SetValue(FontScaleProperty, value); }
    public int LiveFontScale { get => (int)GetValue(LiveFontScaleProperty); set => SetValue(LiveFontScaleProperty, value); }
    /// <summary>Where the lyrics take <see cref="LiveFontScale"/> instead of <see cref="FontScale"/> (<see cref="LiveLyricsModes"/>).</summary>
    public string LiveLyrics { get => (string)GetValue(LiveLyricsProperty); set => SetValue(LiveLyricsProperty, value); }
    public bool LargeLyricsFont { get => (bool)GetValue(LargeLyricsFontProperty); set => SetValue(LargeLyricsFontProperty, value); }
    public FontFamily LyricsFont { get => (FontFamily)GetValue(LyricsFontProperty); set => SetValue(LyricsFontProperty, value); }
    /// <summary>AsIs, Upper or Lower.</summary>
    public string LyricsCase { get => (string)GetValue(LyricsCaseProperty); set => SetValue(LyricsCaseProperty, value); }
    public int LyricsLines { get => (int)GetValue(LyricsLinesProperty); set => SetValue(LyricsLinesProperty, value); }
    public bool ScrollingLyrics { get => (bool)GetValue(ScrollingLyricsProperty); set => SetValue(ScrollingLyricsProperty, value); }
    public bool HighlightCurrentLine { get => (bool)GetValue(HighlightCurrentLineProperty); set => SetValue(HighlightCurrentLineProperty, value); }
    public bool SmoothWipe { get => (bool)GetValue(SmoothWipeProperty); set => SetValue(SmoothWipeProperty, value); }
    /// <summary>How sung lines dissolve as they leave; null while they simply disappear.</summary>
    public DissolveOptions? Dissolve { get => (DissolveOptions?)GetValue(DissolveProperty); set => SetValue(DissolveProperty, value); }
    public string BackgroundColor { get => (string)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
    public string? TextColor { get => (string?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public string? CurrentLineColor { get => (string?)GetValue(CurrentLineColorProperty); set => SetValue(CurrentLineColorProperty, value); }
    public string? SungLineColor { get => (string?)GetValue(SungLineColorProperty); set => SetValue(SungLineColorProperty, value); }
    public string HighlightColor { get => (string)GetValue(HighlightColorProperty); set => SetValue(HighlightColorProperty, value); }
    public IReadOnlyList<string> VoiceColors { get => (IReadOnlyList<string>)GetValue(VoiceColorsProperty); set => SetValue(VoiceColorsProperty, value); }
    public string? TitleColor { get => (string?)GetValue(TitleColorProperty); set => SetValue(TitleColorProperty, value); }
    public string? ArtistColor { get => (string?)GetValue(ArtistColorProperty); set => SetValue(ArtistColorProperty, value); }
    public string? LeadInColor { get => (string?)GetValue(LeadInColorProperty); set => SetValue(LeadInColorProperty, value); }
    public int LeadInThresholdSeconds { get => (int)GetValue(LeadInThresholdSecondsProperty); set => SetValue(LeadInThresholdSecondsProperty, value); }
    /// <summary>The text before the countdown seconds; null shows no countdown.</summary>
    public string? LeadInLabel { get => (string?)GetValue(LeadInLabelProperty); set => SetValue(LeadInLabelProperty, value); }
    public string? ChordColor { get => (string?)GetValue(ChordColorProperty); set => SetValue(ChordColorProperty, value); }
    /// <summary>Off, Pc (only on the PC's screen) or Regions (on every screen).</summary>
    public string ChordsMode { get => (string)GetValue(ChordsModeProperty); set => SetValue(ChordsModeProperty, value); }
    public string ChordNotation { get => (string)GetValue(ChordNotationProperty); set => SetValue(ChordNotationProperty, value); }
    /// <summary>
    /// Held relative to the control: FrameRect multiplies its left, top, width and height by the
    /// actual width and height.
    /// </summary>
    public ChordFrame ChordFrame { get => (ChordFrame)GetValue(ChordFrameProperty); set => SetValue(ChordFrameProperty, value); }
    public bool IsPcScreen { get => (bool)GetValue(IsPcScreenProperty); set => SetValue(IsPcScreenProperty, value); }
    public bool IsCapture { get => (bool)GetValue(IsCaptureProperty); set => SetValue(IsCaptureProperty, value); }

    /// <summary>A drag of the chord frame ended; <see cref="ChordFrame"/> holds where it was left.</summary>
    public event EventHandler? ChordFrameDragCompleted;

    /// <summary>
    /// Static and shared by every instance, keyed by the cleaned colour text, so each distinct
    /// colour becomes one frozen brush.
    /// </summary>
    private static readonly Dictionary<string, Brush> BrushCache = [];

    // The chord tags per line, kept until the lines, chords or offset change.
    private (IReadOnlyList<LyricLineData>, IReadOnlyList<ChordEvent>, long, PlacedChord[][])? _placed;
    /// <summary>
    /// The chord list and transposition the cached sharps-or-flats choice was made for, with that
    /// choice as the third item.
    /// </summary>
    private (IReadOnlyList<ChordEvent>, int, bool?)? _flats;
    /// <summary>
    /// The pointer position where the current drag began; each move is measured from here, not from
    /// the previous move.
    /// </summary>
    private Point _dragFrom;
    /// <summary>
    /// The frame as it was when the drag began; non-null means a drag is under way, which
    /// OnMouseMove, the outline in OnRender and button-up all test.
    /// </summary>
    private ChordFrame? _dragStart;
    private bool _resizing;

    public LyricsStageControl()
    {
        // Paired with Unloaded so a stage that leaves the tree stops redrawing on every tick and
        // the clock does not keep it referenced.
        Loaded += (_, _) => { if (Clock is { } c) c.Tick += OnTick; };
        Unloaded += (_, _) => { if (Clock is { } c) c.Tick -= OnTick; };
    }

    /// <summary>True when the click landed on a shown chord frame (which handles it itself).</summary>
    public static bool IsChordFrameClick(MouseButtonEventArgs e) =>
        e.OriginalSource is LyricsStageControl c && c.ChordsShown && c.FrameRect.Contains(e.GetPosition(c));

    /// <summary>
    /// With mode "Regions" the chords show on every screen; with "Pc" only when IsPcScreen is set;
    /// in any mode capture hides them. For example, "Pc" on a second screen gives false.
    /// </summary>
    private bool ChordsShown => ChordsMode != "Off" && (ChordsMode != "Pc" || IsPcScreen) && !IsCapture;

    private Rect FrameRect
    {
        get
        {
            // Normalized before scaling, so the rectangle used for hit tests matches the one
            // drawn.
            var f = ChordFrame.Normalize();
            // Example: Left 0.1 and Width 0.3 on a 1920-wide stage give x 192 and width 576.
            return new Rect(f.Left * ActualWidth, f.Top * ActualHeight, f.Width * ActualWidth, f.Height * ActualHeight);
        }
    }

    private void OnTick(long positionMs)
    {
        // The tick's position is ignored because OnRender reads Clock.PositionMs itself; a hidden
        // stage, or one with nothing timed to show, is not redrawn.
        if (IsVisible && (Lines.Count > 0 || Chords.Count > 0 || ShowSongInfo && SongTitle is not null)) InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        var frame = FrameRect;
        // Clicks outside a shown frame are left unhandled, so they reach whatever else listens for
        // them.
        if (!ChordsShown || !frame.Contains(p)) return;
        // The lower right corner resizes, the rest moves.
        _resizing = p.X > frame.Right - 16 && p.Y > frame.Bottom - 16;
        _dragFrom = p;
        // The drag works from a normalized copy of the frame, so every move applies its total
        // offset to the same starting values.
        _dragStart = ChordFrame.Normalize();
        // Capturing keeps move and button-up events coming when the pointer leaves the control
        // mid-drag.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Returns when no drag is under way, and when the size is zero, which would make the
        // relative offsets below divide by zero.
        if (_dragStart is not { } f || ActualWidth <= 0 || ActualHeight <= 0) return;
        var p = e.GetPosition(this);
        // Example: on a 1000-pixel-wide stage a 100-pixel move gives dx 0.1, so a Left of 0.2
        // becomes 0.3.
        double dx = (p.X - _dragFrom.X) / ActualWidth, dy = (p.Y - _dragFrom.Y) / ActualHeight;
        // A resize grows the width and height by the offsets, and a move shifts the left and top;
        // the result passes through Normalize before it is stored.
        ChordFrame = (_resizing ? f with { Width = f.Width + dx, Height = f.Height + dy } : f with { Left = f.Left + dx, Top = f.Top + dy }).Normalize();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_dragStart is null) return;
        // Cleared before releasing capture; the release also raises LostMouseCapture, which clears
        // it again without harm.
        _dragStart = null;
        ReleaseMouseCapture();
        e.Handled = true;
        // Raised only for a drag started on the frame, since the method returns when no drag was
        // under way.
        ChordFrameDragCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// When capture is taken away by other means, the drag ends where it stands without raising
    /// ChordFrameDragCompleted.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e) => _dragStart = null;

    /// <summary>
    /// Redraws so the frame outline, drawn only while hovered or dragged, appears and disappears
    /// with the pointer.
    /// </summary>
    protected override void OnMouseEnter(MouseEventArgs e) => InvalidateVisual();
    protected override void OnMouseLeave(MouseEventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        // Without a clock everything is drawn as at time 0.
        var positionMs = Clock?.PositionMs ?? 0;
        // Lines and chords are timed in lyric time; the song info and the instrumental chord frame
        // use the raw clock position instead.
        var now = positionMs + SyncOffsetMs;
        var lines = Lines;
        var bg = StageColors.Clean(BackgroundColor) ?? "#000000";
        // FormattedText needs the pixels per DIP to lay glyphs out at the display's resolution.
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(LyricsFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        var rows = Math.Max(1, LyricsLines);
        // Hidden chords become an empty list, so the chord rows, chord placement and the
        // instrumental names below all drop out.
        var chords = ChordsShown ? Chords : [];
        var scale = LiveLyricsModes.AppliesTo(LiveLyrics, IsPcScreen, IsCapture) ? LiveFontScale : FontScale;
        // Example: height 1080, scale 3 and the large font give 1080 × (0.03 + 0.045) × 1.2 =
        // 97.2.
        var size = h * (0.03 + 0.015 * Math.Clamp(scale, 1, 9)) * (LargeLyricsFont ? 1.2 : 1);
        // A line is the text plus, with chords, a row of smaller names above it; all rows fit the height.
        double Row(double s) => s * 1.3 + (chords.Count > 0 ? s * 0.55 * 1.25 : 0);
        // Caps the size so every row fits 90 % of the height. With chords, Row(1) is 1.9875, so 4
        // rows allow 1080 × 0.9 / 4 / 1.9875 ≈ 122; the 97.2 above stays. Without chords the cap
        // is about 187.
        size = Math.Min(size, h * 0.9 / rows / (Row(1)));
        // Chord names are 55 % of the lyric size, and their row is 1.25 times that tall.
        var chordSize = size * 0.55;

        FormattedText Text(string text, double em, Brush brush) =>
            new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, em, brush, dip);
        // Shrunk to fit 94 % of the width when it is wider.
        FormattedText Fit(string text, double em, Brush brush, double width, out double used)
        {
            var ft = Text(text, em, brush);
            // Example: at em 100 a text 2400 wide on a 1920 stage gives 100 × 1920 × 0.94 / 2400 =
            // 75.2. Max(1, …) keeps an empty text from dividing by zero.
            used = Math.Min(em, em * width * 0.94 / Math.Max(1, ft.WidthIncludingTrailingWhitespace));
            // The text is built a second time only when it had to shrink.
            return used < em ? Text(text, used, brush) : ft;
        }

        if (StageLayout.SongInfoVisible(ShowSongInfo, SongInfoSeconds, positionMs) && !string.IsNullOrWhiteSpace(SongTitle))
        {
            // The title is at 80 % of the lyric size, centred 6 % of the height from the top.
            var title = Fit(Cased(SongTitle), size * 0.8, Paint(TitleColor, StageColors.Ink(bg)), w, out _);
            dc.DrawText(title, new Point((w - title.Width) / 2, h * 0.06));
            if (!string.IsNullOrWhiteSpace(SongArtist))
            {
                var artist = Fit(Cased(SongArtist), size * 0.55, Paint(ArtistColor, StageColors.AutoArtist(bg)), w, out _);
                // The artist sits directly under the title, so it moves down when the title is
                // taller.
                dc.DrawText(artist, new Point((w - artist.Width) / 2, h * 0.06 + title.Height));
            }
        }

        if (lines.Count > 0)
        {
            // The line the singer is on: the one started, or the next once it is over.
            var active = StageLayout.FindActiveLineIndex(lines, now);
            // Example: with 5 lines, active 2 and now past its end, the current line is 3. Before
            // the first line, active is negative, giving 0; once the last line is over, it stays
            // current.
            var current = active >= 0 && now >= End(lines[active]) && active + 1 < lines.Count ? active + 1 : Math.Max(0, active);
            var first = ScrollingLyrics ? current : current / rows * rows;
            // The last page may hold fewer lines than rows.
            var count = Math.Min(rows, lines.Count - first);
            // Centres the block of shown rows vertically, chord rows included.
            var y = (h - count * Row(size)) / 2;
            var placed = chords.Count > 0 ? Placed(lines, chords) : null;
            var text = Paint(TextColor, StageColors.AutoText(bg));
            var sung = Paint(SungLineColor, StageColors.AutoSung(bg));
            var highlight = Paint(HighlightColor, "#F97316");

            // The lead-in: a long gap before the next line counts down its seconds.
            var next = active >= 0 && now < End(lines[active]) ? -1 : active + 1;
            if (LeadInLabel is { } label && next >= 0 && next < lines.Count)
            {
                // Before any line the gap is measured from time 0.
                var gapFrom = active >= 0 ? End(lines[active]) : 0;
                var left = lines[next].StartTime - now;
                // Example: threshold 2 with the previous line ending at 10000 ms and the next
                // starting at 15000 ms gives a 5000 ms gap, so the countdown shows until the
                // start.
                if (lines[next].StartTime - gapFrom > LeadInThresholdSeconds * 1000L && left > 0)
                {
                    // Seconds round up: 4001 ms left shows 5, 1000 shows 1 and 1 ms shows 1, so
                    // the count never reads 0.
                    var lead = Text($"{label} {(left + 999) / 1000}", size * 0.6, Paint(LeadInColor, HighlightColor));
                    // Placed 1.2 countdown heights above the first row, but never above the top
                    // edge.
                    dc.DrawText(lead, new Point((w - lead.Width) / 2, Math.Max(0, y - lead.Height * 1.2)));
                }
            }

            for (var i = first; i < first + count; i++)
            {
                var line = lines[i];
                var content = Cased(line.Text);
                // Only lines before the current one that have ended count as sung; the current
                // line never does.
                var done = i < current && now >= End(line);
                var brush = done ? sung
                    : i == current && HighlightCurrentLine ? Paint(CurrentLineColor, StageColors.Ink(bg)) : text;
                // em returns the size the line was shrunk to, which the overlay and the chord
                // names reuse so they line up with it.
                var ft = Fit(content, size, brush, w, out var em);
                // Centred using the width including trailing whitespace, the same measure Fit
                // shrinks by.
                var x = (w - ft.WidthIncludingTrailingWhitespace) / 2;
                // With chords, the text sits one chord row below the row's top.
                var top = y + (chords.Count > 0 ? chordSize * 1.25 : 0);
                dc.DrawText(ft, new Point(x, top));

                // The sung part, over the line in each item's voice colour.
                var wipe = done ? 0 : SungWidth(line, ft, now);
                if (wipe > 0)
                {
                    // The overlay repeats the same text at the same size, so its glyphs fall
                    // exactly over the line; uncoloured parts keep the highlight.
                    var over = Text(content, em, highlight);
                    // Items whose voice slot is 0 or more take that voice's colour over the
                    // characters they cover; a negative slot or an empty range leaves the
                    // highlight.
                    for (var k = 0; k < line.Items.Count; k++)
                        if (DuetColors.Slot(line.Items[k].Voices) is var slot and >= 0 && Range(line, k, content.Length) is var (start, length) && length > 0)
                            over.SetForegroundBrush(Paint(VoiceColors.ElementAtOrDefault(slot), DuetColors.Defaults[slot]), start, length);
                    // The clip runs from the line's left edge for the sung width over the whole
                    // row, chord row included, so only the sung part of the overlay shows.
                    dc.PushClip(new RectangleGeometry(new Rect(x, y, wipe, Row(size))));
                    dc.DrawText(over, new Point(x, top));
                    dc.Pop();
                }

                // The chord names above the characters they land on, never on top of each other.
                if (placed is not null && i < placed.Length && content.Length > 0)
                {
                    var chordBrush = Paint(ChordColor, HighlightColor);
                    // The right edge of the last chord name drawn, plus a gap, on this line.
                    var free = 0.0;
                    foreach (var p in placed[i])
                    {
                        // The name shrinks with the line: with size 100 and em 75, chordSize 55
                        // becomes 41.25.
                        var name = Text(ChordName(chords, p.ChordIndex), chordSize * em / size, chordBrush);
                        // The left edge of the character the chord lands on, clamped to the last
                        // character, is pushed right past the previous name. For example, free at
                        // 422 and the character at 410 put the name at 422.
                        var at = Math.Max(free, x + ft.BuildHighlightGeometry(new Point(0, 0), Math.Min(p.CharIndex, content.Length - 1), 1)?.Bounds.Left ?? 0);
                        // Drawn at the row's top, in the chord row above the text.
                        dc.DrawText(name, new Point(at, y));
                        // The gap after each name is 40 % of the chord size.
                        free = at + name.WidthIncludingTrailingWhitespace + chordSize * 0.4;
                    }
                }
                y += Row(size);
            }

            // The sung lines that left lately, in the rows they stood in, break into pieces that
            // drift away and fade.
            if (Dissolve is { } dissolve)
                for (var i = first - 1; i >= 0; i--)
                {
                    // The milliseconds since line i left its row; when LeavesAtMs has no time, the
                    // difference is null and becomes long.MaxValue, which ends the loop.
                    var gone = now - StageLayout.LeavesAtMs(lines, i, rows, ScrollingLyrics) ?? long.MaxValue;
                    // Walking back from the line before the shown ones, the first line whose
                    // dissolve is over stops the search, and earlier lines are not checked.
                    if (gone >= dissolve.Seconds * 1000) break;
                    // A line that has not left yet is skipped, but older lines are still checked.
                    if (gone < 0) continue;
                    // Finds the first line of the page line i stood on, or line i itself when
                    // scrolling.
                    var from = ScrollingLyrics ? i : i / rows * rows;
                    // The same vertical placement the live rows of that page used, so the line
                    // breaks up where it stood.
                    var top = (h - Math.Min(rows, lines.Count - from) * Row(size)) / 2 + (i - from) * Row(size) + (chords.Count > 0 ? chordSize * 1.25 : 0);
                    var content = Cased(lines[i].Text);
                    // The pieces take the plain text colour when Color is "Text", and the sung
                    // colour otherwise.
                    var ft = Fit(content, size, dissolve.Color == "Text" ? text : sung, w, out var em);
                    var at = new Point((w - ft.WidthIncludingTrailingWhitespace) / 2, top);
                    // Pieces are Size characters long, at least one.
                    var step = Math.Max(1, dissolve.Size);
                    for (int start = 0, piece = 0; start < content.Length; start += step, piece++)
                    {
                        var length = Math.Min(step, content.Length - start);
                        var part = dissolve.Progress(piece, gone);
                        // Skips pieces that have fully faded, are only whitespace or have no glyph
                        // box.
                        if (part >= 1 || string.IsNullOrWhiteSpace(content.Substring(start, length))
                            || ft.BuildHighlightGeometry(at, start, length) is not { } box) continue;
                        // Each piece goes its own distance, up to about two letters' height.
                        var drift = em * 2 * part * (0.6 + piece * 0.7548776662 % 0.8);
                        // Example: piece 0 has factor 0.6 and piece 1 has 0.6 + 0.7548776662 ≈
                        // 1.355, so at em 80 and half progress piece 1 drifts 80 × 2 × 0.5 × 1.355
                        // ≈ 108. A direction other than the four named fades in place.
                        dc.PushTransform(new TranslateTransform(
                            dissolve.Direction switch { "Left" => -drift, "Right" => drift, _ => 0 },
                            dissolve.Direction switch { "Up" => -drift, "Down" => drift, _ => 0 }));
                        dc.PushOpacity(1 - part);
                        // Clipped to this piece's box, so drawing the whole line each time shows
                        // only this piece.
                        dc.PushClip(new RectangleGeometry(box.Bounds));
                        dc.DrawText(ft, at);
                        // The clip, opacity and transform come off in the reverse of the order
                        // they were pushed.
                        dc.Pop();
                        dc.Pop();
                        dc.Pop();
                    }
                }
        }

        if (ChordsShown)
        {
            var frame = FrameRect;
            // Transparent, so the frame takes the mouse even where nothing is drawn.
            dc.DrawRectangle(Brushes.Transparent, IsMouseOver || _dragStart is not null ? new Pen(Paint(ChordColor, HighlightColor), 2) : null, frame);
            // Instrumental gets the raw position and the offset separately; it returns nothing
            // while no instrumental stretch applies, and the frame then stays empty.
            if (chords.Count > 0 && ChordLayout.Instrumental(lines, chords, positionMs, SyncOffsetMs) is { } between)
            {
                // Adds an arrow and the coming chord only when there is one.
                var names = ChordName(chords, between.Current) + (between.Next >= 0 ? "   →   " + ChordName(chords, between.Next) : "");
                // The names start at 60 % of the frame's height and shrink to fit 94 % of its
                // width.
                var ft = Fit(names, frame.Height * 0.6, Paint(ChordColor, HighlightColor), frame.Width, out _);
                // Clipped to the frame so a tall name cannot spill outside it.
                dc.PushClip(new RectangleGeometry(frame));
                dc.DrawText(ft, new Point(frame.X + (frame.Width - ft.Width) / 2, frame.Y + (frame.Height - ft.Height) / 2));
                dc.Pop();
            }
        }
    }

    /// <summary>When a line's last item stops being sung.</summary>
    private static long End(LyricLineData line) => StageLayout.LineEndMs(line);

    /// <summary>The characters of <see cref="LyricLineData.Text"/> item <paramref name="k"/> covers.</summary>
    private static (int Start, int Length) Range(LyricLineData line, int k, int textLength)
    {
        // The item's first character in the line's text.
        var start = ChordLayout.CharOf(line, k);
        // An item runs to the next item's first character; the last one runs to the end of the
        // text.
        var end = k + 1 < line.Items.Count ? ChordLayout.CharOf(line, k + 1) : textLength;
        // Example: items starting at characters 4 and 9 give (4, 5). An item starting past the
        // end, or behind the next, gets length 0.
        return (start, Math.Max(0, Math.Min(end, textLength) - start));
    }

    /// <summary>
    /// How far from the line's left edge it is sung at <paramref name="now"/>: whole items once
    /// their time comes, and with <see cref="SmoothWipe"/> the item being sung in proportion.
    /// </summary>
    private double SungWidth(LyricLineData line, FormattedText ft, long now)
    {
        double width = 0;
        for (var k = 0; k < line.Items.Count; k++)
        {
            var item = line.Items[k];
            // Stops at the first item whose time has not come, so later items add nothing.
            if (now < item.Timestamp) break;
            var (start, length) = Range(line, k, ft.Text.Length);
            // Items that cover no characters, or whose box is empty, are skipped without stopping
            // the loop.
            if (length == 0) continue;
            var box = ft.BuildHighlightGeometry(new Point(0, 0), start, length)?.Bounds ?? Rect.Empty;
            if (box.IsEmpty) continue;
            // Without a smooth wipe, or for an item with no duration, an item counts as fully sung
            // as soon as it starts.
            var part = SmoothWipe && item.DurationMs > 0 ? Math.Clamp((now - item.Timestamp) / (double)item.DurationMs, 0, 1) : 1;
            // Example: a box at 120 and 80 wide, halfway through, reaches 160; the widest edge so
            // far is kept.
            width = Math.Max(width, box.Left + box.Width * part);
        }
        return width;
    }

    private PlacedChord[][] Placed(IReadOnlyList<LyricLineData> lines, IReadOnlyList<ChordEvent> chords)
    {
        // The lists are compared by reference, so a new list instance recomputes the placement
        // even when its contents are equal.
        if (_placed is not { } p || p.Item1 != lines || p.Item2 != chords || p.Item3 != SyncOffsetMs)
            _placed = p = (lines, chords, SyncOffsetMs, ChordLayout.Place(lines, chords, SyncOffsetMs));
        return p.Item4;
    }

    private string ChordName(IReadOnlyList<ChordEvent> chords, int index)
    {
        // Sharps or flats follow the key the song is in (once per song and transposition).
        if (_flats is not { } f || f.Item1 != chords || f.Item2 != Transpose)
            _flats = f = (chords, Transpose, ChordNames.Flats(chords, Transpose));
        // The flats choice above is cached, while the name itself is built on every call.
        return ChordNames.Name(chords[index].Chord, ChordNotation, Transpose, f.Item3);
    }

    /// <summary>
    /// Uses the current culture's casing rules, and any value other than Upper or Lower leaves the
    /// text as it is.
    /// </summary>
    private string Cased(string text) => LyricsCase switch
    {
        "Upper" => text.ToUpper(CultureInfo.CurrentCulture),
        "Lower" => text.ToLower(CultureInfo.CurrentCulture),
        _ => text
    };

    /// <summary>A colour as "#RRGGBB", or <paramref name="fallback"/> when it is unset or unreadable.</summary>
    private static Brush Paint(string? hex, string fallback)
    {
        // Tries the colour, then the fallback, then white, so a brush is always returned.
        var key = StageColors.Clean(hex) ?? StageColors.Clean(fallback) ?? "#FFFFFF";
        if (!BrushCache.TryGetValue(key, out var brush))
        {
            brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(key));
            // Frozen brushes cannot change, so the one cached brush can serve every control and
            // every frame.
            brush.Freeze();
            BrushCache[key] = brush;
        }
        return brush;
    }
}
