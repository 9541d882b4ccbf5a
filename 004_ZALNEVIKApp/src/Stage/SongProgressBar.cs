/*
 * Draws a thin progress strip along the bottom edge, filled in proportion to the clock position
 * over DurationMs. It listens to the clock's Tick only while loaded and redraws only when the
 * filled width in whole pixels changes.
 */
using System.Windows;
using System.Windows.Media;
using ZALNEVIK.App.Services;

namespace ZALNEVIK.App.Stage;

public sealed class SongProgressBar : FrameworkElement
{
    /// <summary>
    /// Moves the Tick subscription when Clock changes, subscribing only if already loaded because
    /// the Loaded handler covers the other case.
    /// </summary>
    public static readonly DependencyProperty ClockProperty = DependencyProperty.Register(nameof(Clock), typeof(FrameClock), typeof(SongProgressBar), new PropertyMetadata(null, (d, e) => { var bar = (SongProgressBar)d; if (e.OldValue is FrameClock old) old.Tick -= bar.OnTick; if (bar.IsLoaded && e.NewValue is FrameClock clock) clock.Tick += bar.OnTick; }));
    public static readonly DependencyProperty DurationMsProperty = DependencyProperty.Register(nameof(DurationMs), typeof(long), typeof(SongProgressBar), new FrameworkPropertyMetadata(0L, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty BarColorProperty = DependencyProperty.Register(nameof(BarColor), typeof(string), typeof(SongProgressBar), new FrameworkPropertyMetadata("#FFFFFF", FrameworkPropertyMetadataOptions.AffectsRender, (d, e) =>
    {
        // A colour string that fails to parse is ignored and the previous brush stays.
        try { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString((string)e.NewValue)); brush.Freeze(); ((SongProgressBar)d)._brush = brush; }
        catch (FormatException) { }
    }));

    private static readonly Brush Track = Frozen(new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80)));

    private Brush _brush = Brushes.White;
    /// <summary>
    /// -1 never matches a computed width, so the first tick always triggers a render.
    /// </summary>
    private double _drawn = -1;

    public SongProgressBar()
    {
        IsHitTestVisible = false;
        Loaded += (_, _) => { if (Clock is { } c) c.Tick += OnTick; };
        Unloaded += (_, _) => { if (Clock is { } c) c.Tick -= OnTick; };
    }

    public FrameClock? Clock { get => (FrameClock?)GetValue(ClockProperty); set => SetValue(ClockProperty, value); }
    public long DurationMs { get => (long)GetValue(DurationMsProperty); set => SetValue(DurationMsProperty, value); }
    public string BarColor { get => (string)GetValue(BarColorProperty); set => SetValue(BarColorProperty, value); }

    /// <summary>
    /// Example: width 400, position 30000 and duration 120000 give 0.25, so 100 px; the ratio is
    /// clamped to 0–1, and a zero duration fills nothing.
    /// </summary>
    private double FilledWidth(long positionMs) => DurationMs > 0 ? Math.Round(ActualWidth * Math.Clamp((double)positionMs / DurationMs, 0, 1)) : 0;

    /// <summary>
    /// Skips invalidation while hidden or when the rounded width is unchanged.
    /// </summary>
    private void OnTick(long positionMs) { if (Visibility == Visibility.Visible && FilledWidth(positionMs) != _drawn) InvalidateVisual(); }

    private static Brush Frozen(Brush brush) { brush.Freeze(); return brush; }

    protected override void OnRender(DrawingContext dc)
    {
        _drawn = FilledWidth(Clock?.PositionMs ?? 0);
        // The height is 0.8 % of the control's height, at least 3 px, for example 1080 gives 8.64,
        // rounded to 9.
        double h = Math.Max(3, Math.Round(ActualHeight * 0.008));
        dc.DrawRectangle(Track, null, new Rect(0, ActualHeight - h, ActualWidth, h));
        dc.DrawRectangle(_brush, null, new Rect(0, ActualHeight - h, _drawn, h));
    }
}
