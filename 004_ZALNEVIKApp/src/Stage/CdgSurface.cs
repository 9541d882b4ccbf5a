using System.Windows.Media.Imaging;
using ZALNEVIK.App.Services;
using ZALNEVIK.Core.Cdg;

namespace ZALNEVIK.App.Stage;

/// <summary>
/// The CD+G graphics as a 300 x 216 bitmap (Bgr32) that is repainted on the clock's ticks. Until a
/// file is loaded it stays empty. <see cref="OffsetMs"/> shifts the position the graphics are
/// drawn at.
/// </summary>
public sealed class CdgSurface
{
    private CdgDecoder? _decoder;
    private readonly int[] _buffer = new int[CdgDecoder.Width * CdgDecoder.Height];

    public WriteableBitmap Bitmap { get; } = new(
        CdgDecoder.Width, CdgDecoder.Height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);

    public CdgSurface(FrameClock clock)
    {
        clock.Tick += OnTick;
    }

    public long OffsetMs { get; set; }

    /// <summary>Reads the song's .cdg data, or clears the picture when there is none.</summary>
    public void Load(byte[]? data)
    {
        // Null data drops the decoder and blanks the buffer, so a song without graphics shows no
        // leftover picture.
        _decoder = data == null ? null : new CdgDecoder(data);
        if (_decoder == null) Array.Clear(_buffer);
        else _decoder.Render(_buffer);
        Present();
    }

    private void OnTick(long positionMs)
    {
        // Repaints only when the decoder reports it moved to a new packet, so ticks without new
        // packets cost no bitmap write.
        if (_decoder == null || !_decoder.AdvanceTo(CdgDecoder.PacketAt(positionMs + OffsetMs))) return;
        _decoder.Render(_buffer);
        Present();
    }

    /// <summary>
    /// Stride is 300 pixels x 4 bytes, matching Bgr32's one int per pixel.
    /// </summary>
    private void Present() =>
        Bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, CdgDecoder.Width, CdgDecoder.Height),
            _buffer, CdgDecoder.Width * 4, 0);
}
