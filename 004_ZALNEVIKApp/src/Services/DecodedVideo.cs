/*
 * Shows a decoded video by copying the reader's frame for a given time into a WriteableBitmap
 * behind one ImageBrush that stays the same object. OpenAsync waits up to ten seconds off the UI
 * thread for the reader to open.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZALNEVIK.Audio;

namespace ZALNEVIK.App.Services;

internal sealed class DecodedVideo
{
    private readonly VideoFrameReader _reader;
    private WriteableBitmap? _bitmap;
    private VideoFrameReader.VideoFrame? _shown;

    public DecodedVideo(string path) => _reader = new VideoFrameReader(path, 0);

    public ImageBrush Brush { get; } = new();

    public Task<bool> OpenAsync() => Task.Run(() => _reader.WaitOpened(TimeSpan.FromSeconds(10)));

    public int Width => _reader.Width;
    public int Height => _reader.Height;

    public void Show(long ms)
    {
        var frame = _reader.FrameAt(ms);
        // Skips a missing frame, or the same frame object shown last time.
        if (frame is null || ReferenceEquals(frame, _shown)) return;
        _shown = frame;
        // The bitmap is rebuilt only when the frame size changes, and each row is width × 4 bytes
        // because the format is Bgra32.
        if (_bitmap?.PixelWidth != frame.Width || _bitmap.PixelHeight != frame.Height)
            Brush.ImageSource = _bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null);
        _bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Pixels, frame.Width * 4, 0);
    }

    public void Close() => _reader.Dispose();
}
