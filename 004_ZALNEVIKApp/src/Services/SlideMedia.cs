using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZALNEVIK.Audio;
using ZALNEVIK.Core.Library;

namespace ZALNEVIK.App.Services;

/// <summary>The photos and videos of the presentations: which files they are, and their pictures.</summary>
public static class SlideMedia
{
    private static readonly string[] Photos = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp"];
    private static readonly string[] Videos = [".mp4", ".m4v", ".mov", ".wmv", ".avi", ".mkv", ".webm", ".mpg", ".mpeg"];

    public static bool IsPhoto(string path) => Photos.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static bool IsVideo(string path) => Videos.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>An open-file filter: photos and videos together, then each on its own.</summary>
    public static string FileFilter(string photosLabel, string videosLabel)
    {
        string photos = string.Join(";", Photos.Select(e => "*" + e)), videos = string.Join(";", Videos.Select(e => "*" + e));
        return $"{photosLabel}, {videosLabel}|{photos};{videos}|{photosLabel}|{photos}|{videosLabel}|{videos}";
    }

    /// <summary>
    /// The photo decoded <paramref name="width"/> pixels across and turned upright as its EXIF
    /// orientation says; frozen, so it can be built on a worker thread.
    /// </summary>
    public static ImageSource LoadPhoto(string path, int width)
    {
        var bytes = File.ReadAllBytes(path);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = width;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        double angle = Orientation(bytes) switch { 3 => 180, 6 => 90, 8 => 270, _ => 0 };
        if (angle == 0) return image;
        var upright = new TransformedBitmap(image, new RotateTransform(angle));
        upright.Freeze();
        return upright;
    }

    // The EXIF orientation tag (274); 1 (upright) when the file has none.
    private static int Orientation(byte[] bytes)
    {
        try
        {
            var frame = BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            return (frame.Metadata as BitmapMetadata)?.GetQuery("System.Photo.Orientation") is ushort o ? o : 1;
        }
        catch (NotSupportedException) { return 1; }
    }

    /// <summary>
    /// A video's length in milliseconds and its first frame <paramref name="width"/> pixels
    /// across; (0, null) when it cannot be opened. Runs on the UI thread (the system player needs
    /// its dispatcher).
    /// </summary>
    public static async Task<(long Length, ImageSource? Thumb)> ProbeVideoAsync(string path, int width)
    {
        // Formats the built-in reader decodes (as VideoClip chooses) are read by it, off the UI thread.
        if (VideoCodec.RequiredExtension(path) != null)
            return await Task.Run(() => ProbeDecoded(path, width));

        var player = new MediaPlayer { IsMuted = true, ScrubbingEnabled = true };
        try
        {
            var opened = new TaskCompletionSource<bool>();
            player.MediaOpened += (_, _) => opened.TrySetResult(player.HasVideo);
            player.MediaFailed += (_, _) => opened.TrySetResult(false);
            player.Open(new Uri(path));
            // A file the system player never answers for would hold the video gate for good.
            if (await Task.WhenAny(opened.Task, Task.Delay(10000)) != opened.Task || !opened.Task.Result)
                return (0, null);
            long length = player.NaturalDuration.HasTimeSpan ? (long)player.NaturalDuration.TimeSpan.TotalMilliseconds : 0;
            player.Pause();
            player.Position = TimeSpan.Zero;
            // With scrubbing on, the paused player draws the frame at its position shortly after.
            await Task.Delay(400);
            int w = player.NaturalVideoWidth, h = player.NaturalVideoHeight;
            if (w <= 0 || h <= 0) return (length, null);
            var visual = new DrawingVisual();
            var size = new Size(width, Math.Max(1, Math.Round(width * (double)h / w)));
            using (var dc = visual.RenderOpen()) dc.DrawVideo(player, new Rect(size));
            var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return (length, bitmap);
        }
        finally { player.Close(); }
    }

    private static (long Length, ImageSource? Thumb) ProbeDecoded(string path, int width)
    {
        using var reader = new VideoFrameReader(path, 0);
        if (!reader.WaitOpened(TimeSpan.FromSeconds(10))) return (0, null);
        VideoFrameReader.VideoFrame? frame = null;
        // The decode thread fills its queue from the head; two seconds is plenty for one frame.
        for (int i = 0; i < 100 && (frame = reader.FrameAt(0)) is null && !reader.Failed; i++) Thread.Sleep(20);
        if (frame is null) return (reader.DurationMs, null);
        var source = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null, frame.Pixels, frame.Width * 4);
        double scale = (double)width / frame.Width;
        var thumb = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        thumb.Freeze();
        return (reader.DurationMs, thumb);
    }
}
