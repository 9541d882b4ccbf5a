using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.Recording;

namespace ZALNEVIK.App.Stage;

/// <summary>
/// The stage's picture. The source is either an image (<see cref="Source"/>) or a video track
/// (<see cref="VideoPath"/>, decoded at <see cref="VideoMs"/>). It is drawn as a bitmap aligned to
/// whole pixels of the root it is pictured in.
///
/// <see cref="HasVideoFrame"/> turns true once a frame of the video has been pictured.
///
/// The bitmap comes from a pyramid: each level is half the previous one, and the image is drawn from
/// the first level narrower than twice the drawn width. Levels of an image source are cached on the
/// image itself.
/// </summary>
public sealed class CaptureMedia : FrameworkElement
{
    /// <summary>The image on the stage.</summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(CaptureMedia),
            new PropertyMetadata(null));

    /// <summary>When set, the track this element shows: the picture is the decoder's current frame.</summary>
    public static readonly DependencyProperty VideoPathProperty =
        DependencyProperty.Register(nameof(VideoPath), typeof(string), typeof(CaptureMedia),
            new PropertyMetadata(null, (d, _) => ((CaptureMedia)d).CloseVideo()));

    /// <summary>The position in that track.</summary>
    public static readonly DependencyProperty VideoMsProperty =
        DependencyProperty.Register(nameof(VideoMs), typeof(long), typeof(CaptureMedia),
            new PropertyMetadata(0L));

    /// <summary>Opacity applied to the pictured frames.</summary>
    public static readonly DependencyProperty FadeProperty =
        DependencyProperty.Register(nameof(Fade), typeof(double), typeof(CaptureMedia),
            new PropertyMetadata(1.0));

    /// <summary>True once this element has pictured a frame of its video.</summary>
    public static readonly DependencyProperty HasVideoFrameProperty =
        DependencyProperty.Register(nameof(HasVideoFrame), typeof(bool), typeof(CaptureMedia),
            new PropertyMetadata(false));

    /// <summary>Source bitmap -> its pixel pyramid (index i is 2^i x smaller; each level half the
    /// previous). Collected with the source itself.</summary>
    private static readonly ConditionalWeakTable<BitmapSource, List<(byte[] Px, int W, int H)>> Levels =
        new();

    private WriteableBitmap? _bitmap;
    private VideoFrameReader? _video;
    private byte[]? _half;
    private VideoFrameReader.VideoFrame? _frame;
    private readonly DrawingGroup _drawing = new();

    /// <summary>The last inputs the drawing was built from, so the same inputs leave it alone. The
    /// pictured frame is in it, so the drawing is rebuilt the moment <i>that</i> changes.</summary>
    private (object? Frame, Rect Scene, int X, int Y, int W, int H, double Fade, Matrix Gt)? _last;

    /// <summary>Buffer for the drawn pixels (kept until the size changes).</summary>
    private byte[] _pixels = Array.Empty<byte>();

    public CaptureMedia()
    {
        // Scaling back through a non-pixel-aligned transform is resampled with the high-quality
        // filter.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        // The decoder is released when the element leaves the tree; a later Update reopens it from
        // VideoPath.
        Unloaded += (_, _) => CloseVideo();
    }

    public ImageSource? Source
    {
        get => (ImageSource?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public string? VideoPath
    {
        get => (string?)GetValue(VideoPathProperty);
        set => SetValue(VideoPathProperty, value);
    }

    public long VideoMs
    {
        get => (long)GetValue(VideoMsProperty);
        set => SetValue(VideoMsProperty, value);
    }

    public double Fade
    {
        get => (double)GetValue(FadeProperty);
        set => SetValue(FadeProperty, value);
    }

    public bool HasVideoFrame
    {
        get => (bool)GetValue(HasVideoFrameProperty);
        private set => SetValue(HasVideoFrameProperty, value);
    }

    /// <summary>
    /// True when there is nothing to decode, or the decoder is ready at the current position.
    /// </summary>
    public bool IsReady => _video == null || _video.IsReadyAt(VideoMs);

    protected override void OnRender(DrawingContext dc) => dc.DrawDrawing(_drawing);

    /// <summary>
    /// Pictures the frame this element shows within <paramref name="root"/>: cut to the visible part of
    /// its rectangle and drawn back through the inverse of its transform to the root.
    /// </summary>
    public void Update(FrameworkElement root)
    {
        if (!IsVisible || RenderSize.Width <= 0 || RenderSize.Height <= 0 || !root.IsAncestorOf(this) ||
            Pixels() is not { } current)
        {
            Clear();
            return;
        }

        var (sourcePixels, sourceWidth, sourceHeight) = current;

        // The picture's rectangle in the root, clipped to the root and to every clipping ancestor
        var gt = TransformToAncestor(root);
        var box = gt.TransformBounds(new Rect(RenderSize));
        var visible = Rect.Intersect(box, new Rect(root.RenderSize));
        // Only ancestors between this element and the root can clip it; the root's own bounds are
        // applied just above.
        for (DependencyObject? p = VisualTreeHelper.GetParent(this); p != null && p != root; p = VisualTreeHelper.GetParent(p))
            if (p is FrameworkElement { ClipToBounds: true } f)
                visible.Intersect(f.TransformToAncestor(root).TransformBounds(new Rect(f.RenderSize)));
        // Anything under one pixel in either direction would give a zero-sized bitmap.
        if (visible.IsEmpty || visible.Width < 1 || visible.Height < 1)
        {
            Clear();
            return;
        }

        // The bitmap covers whole pixels: floor the start and ceil the end, so a visible span of
        // 10.3 to 20.6 gives dx = 10 and dw = 11.
        int dx = (int)Math.Floor(visible.X), dy = (int)Math.Floor(visible.Y);
        int dw = (int)Math.Ceiling(visible.Right) - dx, dh = (int)Math.Ceiling(visible.Bottom) - dy;
        // The frame object itself identifies it (a decoder hands back a fresh one per frame)
        var frameKey = (object?)_frame ?? sourcePixels;
        var inputs = (frameKey, box, dx, dy, dw, dh, Fade, (gt as Transform)?.Value ?? Matrix.Identity);
        // The drawing is rebuilt only when frame, box, pixel rectangle, fade or transform differ;
        // an empty drawing is always rebuilt, so a prior Clear never leaves the stage blank.
        if (_drawing.Children.Count > 0 && inputs.Equals(_last)) return;
        _last = inputs;
        (byte[] srcPx, int sw, int sh) = Shrink(sourcePixels, sourceWidth, sourceHeight, box.Width);

        if (_pixels.Length != dw * dh * 4) _pixels = new byte[dw * dh * 4];
        VideoFrames.Place(srcPx, sw, sh, _pixels, dw, dh,
            box.X - dx, box.Y - dy, box.Width, box.Height, Fade);
        if (_bitmap == null || _bitmap.PixelWidth != dw || _bitmap.PixelHeight != dh)
            _bitmap = new WriteableBitmap(dw, dh, 96, 96, PixelFormats.Pbgra32, null);
        _bitmap.WritePixels(new Int32Rect(0, 0, dw, dh), _pixels, dw * 4, 0);
        using var dc = _drawing.Open();
        // The pixels are already written, but with a transform that cannot be inverted the drawing
        // stays empty, and the next call sees no children and tries again.
        if (gt is not Transform t || !t.Value.HasInverse) return;
        var inv = t.Value;
        inv.Invert();
        // The bitmap is laid out in root pixels, so it is drawn through the inverse transform to
        // land back on this element's own coordinates.
        dc.PushTransform(new MatrixTransform(inv));
        dc.DrawImage(_bitmap, new Rect(dx, dy, dw, dh));
        dc.Pop();
    }

    /// <summary>This frame's pixels and size (null while nothing is loaded).</summary>
    private (byte[] Px, int W, int H)? Pixels()
    {
        if (VideoPath is { } file)
        {
            // The reader is opened once per path, starting at the current position; changing
            // VideoPath closes it, so the next call opens the new track.
            _video ??= new VideoFrameReader(file, VideoMs);
            var f = _frame = _video.FrameAt(VideoMs);
            // Set on every call, so it turns false again while the decoder has no frame at this
            // position.
            HasVideoFrame = f != null;
            return f == null ? null : (f.Pixels, f.Width, f.Height);
        }

        if (Source is not BitmapSource img) return null;
        // The pyramid is cached on the image itself, so each image is copied just once
        return Levels.GetValue(img, static s =>
        {
            var f = new FormatConvertedBitmap(s, PixelFormats.Pbgra32, null, 0);
            int w = f.PixelWidth, h = f.PixelHeight;
            var px = new byte[w * h * 4];
            f.CopyPixels(px, w * 4, 0);
            return [(px, w, h)];
        })[0];
    }

    /// <summary>Halves the pixels until they are narrower than twice <paramref name="width"/> (or
    /// too small to halve again).</summary>
    private (byte[] Px, int W, int H) Shrink(byte[] pixels, int sw, int sh, double width)
    {
        if (Source is BitmapSource img && VideoPath == null && Levels.TryGetValue(img, out var levels))
        {
            // Each halved level is cached beside the others
            int i = 0;
            while (true)
            {
                var p = levels[i];
                // Stops at the first level narrower than twice the drawn width; a 1-pixel
                // dimension cannot be halved further.
                if (p.W < 2 * width || p.W < 2 || p.H < 2) return p;
                // A missing level is made from the last one and cached, so later calls with a
                // smaller width reuse it.
                if (++i == levels.Count) levels.Add(VideoFrames.Half(p.Px, p.W, p.H, null));
            }
        }
        // Frames that are not cached are halved anew on every call.
        while (sw >= 2 * width && sw >= 2 && sh >= 2)
        {
            // Halving writes into the scratch buffer _half, except when the input is that buffer
            // itself, which would overwrite what is being read; then a fresh array is requested.
            var next = VideoFrames.Half(pixels, sw, sh, _half == pixels ? null : _half);
            // Keeps the first buffer made for this element as the reused scratch; for a 4000-wide
            // frame drawn 500 wide, 4000 -> 2000 -> 1000 -> 500 halvings alternate between that
            // buffer and fresh arrays.
            if (_half != pixels) _half = next.Item1;
            (pixels, sw, sh) = next;
        }

        return (pixels, sw, sh);
    }

    private void Clear()
    {
        // Forgetting the last inputs makes the next Update redraw even if nothing else changed.
        _last = null;
        // Emptied only when there is something to empty
        if (_drawing.Children.Count > 0) _drawing.Children.Clear();
    }

    private void CloseVideo()
    {
        _video?.Dispose();
        _video = null;
        _frame = null;
        _half = null;
        HasVideoFrame = false;
    }
}
