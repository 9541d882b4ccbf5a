/*
 * Opens a media file with a Media Foundation source reader, keeps only the first video stream, and
 * asks the reader to convert frames to NV12 or, failing that, RGB32. Next moves to the next sample
 * that holds data and keeps it as the current frame, giving its start and end in milliseconds.
 * CopyTo turns that frame into BGRA pixels cropped to the visible area, and Seek moves the reader.
 * The current sample is a COM object held here until the next Next, Seek or Dispose releases it.
 * The Format record is read at construction and again whenever the reader reports a media type
 * change, and CopyTo uses it to read the buffer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ZALNEVIK.Core.Recording;
using NAudio.MediaFoundation;

namespace ZALNEVIK.Audio;

/// <summary>
/// Video via Media Foundation: decodifica e conversione via hardware in NV12
/// o RGB32, e fotogrammi consegnati in BGRA. NULLA di MediaFoundation esce
/// dall'assembly.
/// </summary>
sealed class MediaFoundationSource : IVideoSource, IDisposable
{
    // Sottotipi e attributi di Media Foundation; nei sottotipi la FourCC sta
    // nei primi quattro byte, little-endian (NV12, non 21VN).
    static readonly Guid VideoRgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    static readonly Guid VideoNv12 = new("3231564e-0000-0010-8000-00aa00389b71");
    static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    static readonly Guid MinimumDisplayAperture = new("d7388766-18fe-48c6-a177-ee894867c8c4");
    static readonly Guid GeometricAperture = new("66758743-7e5f-400d-980a-aa8596c85696");
    static readonly Guid YuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    const int AllStreams = unchecked((int)0xFFFFFFFE);
    const int FirstVideoStream = unchecked((int)0xFFFFFFFC);
    const int MediaSource = unchecked((int)0xFFFFFFFF);
    const short VtI8 = 20;
    const int MatrixBt709 = 1;

    readonly IMFSourceReader _reader;
    /// <summary>
    /// Replaced as a whole record, so CopyTo takes one consistent snapshot even if Next updates it.
    /// </summary>
    Format _format;
    /// <summary>
    /// Null until Next returns true, and set back to null by Release.
    /// </summary>
    IMFSample _sample;
    // Riusato tra i fotogrammi: niente allocazioni per fotogramma.
    byte[] _scratch = [];

    public MediaFoundationSource(string path)
    {
        MediaFoundationApi.Startup();
        IMFAttributes attrs = MediaFoundationApi.CreateAttributes(1);
        // With video processing enabled the reader can output the subtype requested in
        // TrySetOutput, not only the stream's native one.
        attrs.SetUINT32(EnableVideoProcessing, 1);
        MediaFoundationInterop.MFCreateSourceReaderFromURL(path, attrs, out _reader);
        // The attributes are only needed to create the reader, so they are released straight away.
        Marshal.ReleaseComObject(attrs);

        // The reader already exists at this point, so any failure below releases it before
        // rethrowing.
        try
        {
            // Deselect every stream first, then select only the first video stream, so ReadSample
            // delivers nothing else.
            _reader.SetStreamSelection(AllStreams, false);
            _reader.SetStreamSelection(FirstVideoStream, true);

            // Il video processor converte per noi: prima NV12, altrimenti RGB32.
            if (!TrySetOutput(_reader, VideoNv12) && !TrySetOutput(_reader, VideoRgb32))
            {
                throw new InvalidDataException("formato video non convertibile");
            }

            // Read only after the output type is set, so the format describes the converted
            // frames.
            _format = ReadFormat(_reader);
            DurationMs = ReadDuration(_reader);
        }
        catch
        {
            Marshal.ReleaseComObject(_reader);
            throw;
        }
    }

    public int Width => _format.Width;
    public int Height => _format.Height;
    public long DurationMs { get; }

    public void Seek(long ms)
    {
        // The held sample belongs to the old position, so it is dropped first.
        Release();
        // A zeroed 24-byte PROPVARIANT, with the type tag at offset 0 and the 64-bit value at
        // offset 8.
        IntPtr pos = Marshal.AllocHGlobal(24);
        try
        {
            for (int i = 0; i < 24; i += 8)
            {
                Marshal.WriteInt64(pos, i, 0);
            }

            Marshal.WriteInt16(pos, VtI8);
            // Milliseconds become 100 ns units: 1500 ms becomes 15,000,000.
            Marshal.WriteInt64(pos, 8, ms * 10_000L);   // 100 ns
            _reader.SetCurrentPosition(Guid.Empty, pos);
        }
        finally
        {
            Marshal.FreeHGlobal(pos);
        }
    }

    /// <summary>Salta i campioni vuoti.</summary>
    public bool Next(out long ms, out long endMs)
    {
        // After this, returning false leaves no current sample, so CopyTo then does nothing.
        Release();
        do
        {
            // The reader can report success with no sample, so the loop continues until it gets a
            // sample or reaches end of stream.
            _reader.ReadSample(FirstVideoStream, 0, out _,
                out MF_SOURCE_READER_FLAG flags, out _, out IMFSample sample);

            if (flags.HasFlag(MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED))
            {
                // Refreshed before the sample is kept, so CopyTo reads the sample with the new
                // stride and size.
                _format = ReadFormat(_reader);
            }

            if (flags.HasFlag(MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM))
            {
                if (sample is not null)
                {
                    Marshal.ReleaseComObject(sample);
                }

                ms = endMs = 0;
                return false;
            }

            if (sample is not null)
            {
                // Times come in 100 ns units and are truncated to milliseconds: t = 4,170,833 with
                // d = 416,667 gives 417 to 458.
                _sample = sample;
                _sample.GetSampleTime(out long t);
                _sample.GetSampleDuration(out long d);
                ms = t / 10_000L;
                endMs = (t + d) / 10_000L;
                return true;
            }
        }
        while (true);
    }

    public void CopyTo(byte[] pixels)
    {
        if (_sample is null)
        {
            return;
        }

        Format f = _format;
        // Joins a multi-buffer sample into one buffer; the nested finally blocks unlock and
        // release it even when an exception is thrown.
        _sample.ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
        try
        {
            buffer.Lock(out IntPtr p, out _, out int len);
            try
            {
                if (f.Nv12)
                {
                    // NV12 is a full luma plane plus half as many chroma rows: stride 1920 and
                    // coded height 1088 need 1920 × 1088 × 3 / 2 = 3,133,440 bytes. The long cast
                    // keeps the product from overflowing int.
                    if (f.Stride <= 0 || len < f.Stride * (long)f.CodedHeight * 3 / 2)
                    {
                        throw new InvalidDataException("fotogramma più piccolo del previsto");
                    }

                    // Il buffer cresce col fotogramma più grande visto.
                    if (_scratch.Length < len)
                    {
                        _scratch = new byte[len];
                    }

                    // The whole locked buffer is copied into managed memory before conversion; the
                    // converter gets the stride, the coded height, the visible rectangle and the
                    // matrix choice.
                    Marshal.Copy(p, _scratch, 0, len);
                    VideoFrames.Nv12ToBgra(_scratch, f.Stride, f.CodedHeight,
                        f.Left, f.Top, f.Width, f.Height, pixels, f.Bt709);
                    return;
                }

                // RGB32 uses 4 bytes per pixel, and the last row needs only the visible row bytes,
                // not a full stride: width 1280 at stride 5376 with 720 coded rows needs 5376 ×
                // 719 + 5120 = 3,870,464 bytes.
                int row = f.Width * 4;
                int stride = Math.Abs(f.Stride);
                if (stride < row || len < (long)stride * (f.CodedHeight - 1) + row)
                {
                    throw new InvalidDataException("fotogramma più piccolo del previsto");
                }

                // Viewed as uint so each BGRA pixel is one element; pixels must hold Width ×
                // Height × 4 bytes.
                var px = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(pixels.AsSpan());
                for (int y = 0; y < f.Height; y++)
                {
                    // Stride negativo: le righe sono memorizzate dal basso.
                    int yy = f.Stride >= 0 ? f.Top + y : f.CodedHeight - 1 - f.Top - y;
                    // Copies the visible part of stored row yy, starting Left pixels in; with a
                    // negative stride, coded height 1080 and Top 0, output row 0 comes from stored
                    // row 1079.
                    Marshal.Copy(p + (nint)((long)yy * stride + f.Left * 4), pixels, y * row, row);

                    // RGB32 non ha canale alfa: il quarto byte va reso opaco.
                    var line = px.Slice(y * f.Width, f.Width);
                    for (int i = 0; i < line.Length; i++)
                    {
                        // On little-endian memory the top byte of each uint is the fourth byte, so
                        // this sets alpha to 255 and leaves B, G and R untouched.
                        line[i] |= 0xFF000000u;
                    }
                }
            }
            finally
            {
                buffer.Unlock();
            }
        }
        finally
        {
            Marshal.ReleaseComObject(buffer);
        }
    }

    /// <summary>
    /// Does nothing when no sample is held.
    /// </summary>
    void Release()
    {
        if (_sample is not null)
        {
            Marshal.ReleaseComObject(_sample);
        }

        _sample = null;
    }

    public void Dispose()
    {
        Release();
        Marshal.ReleaseComObject(_reader);
    }

    // Prova un'uscita offerta; un tipo non supportato e` un'eccezione, non null.
    static bool TrySetOutput(IMFSourceReader reader, Guid subtype)
    {
        // Only the major type and subtype are set; the reader decides the rest of the output type.
        IMFMediaType type = MediaFoundationApi.CreateMediaType();
        try
        {
            type.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
            type.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, subtype);
            reader.SetCurrentMediaType(FirstVideoStream, IntPtr.Zero, type);
            return true;
        }
        catch (COMException)
        {
            return false;
        }
        finally
        {
            Marshal.ReleaseComObject(type);
        }
    }

    static Format ReadFormat(IMFSourceReader reader)
    {
        reader.GetCurrentMediaType(FirstVideoStream, out IMFMediaType type);
        try
        {
            type.GetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, out Guid sub);
            type.GetUINT64(FrameSize, out long size);
            // Width is in the high 32 bits and height in the low 32: 1920 × 1080 arrives as (1920
            // << 32) | 1080.
            int w = (int)(size >> 32);
            int h = (int)(size & 0xFFFFFFFF);

            bool nv12 = sub == VideoNv12;
            // Passo per riga dichiarato; se manca, la larghezza (NV12) o
            // quattro byte a pixel (RGB32).
            int stride = TryGetInt(type, DefaultStride)
                ?? (nv12 ? w : w * 4);

            // La zona visibile, non la tela codificata; un'apertura che esce
            // dalla tela vale la tela intera.
            (int x, int y, int viewW, int viewH) = Aperture(type, MinimumDisplayAperture)
                ?? Aperture(type, GeometricAperture)
                ?? (0, 0, w, h);
            // A 1920 × 1080 aperture at (0, 0) on a 1920 × 1088 canvas passes and crops the bottom
            // 8 rows; an aperture with zero size, or one that reaches past the edge, falls back to
            // the full canvas.
            if (x < 0 || y < 0 || x + viewW > w || y + viewH > h || viewW <= 0 || viewH <= 0)
            {
                viewW = w;
                viewH = h;
                x = 0;
                y = 0;
            }

            // Matrice YUV dichiarata; se manca, da 720 righe in su si assume
            // BT.709, sotto BT.601.
            bool bt709 = TryGetInt(type, YuvMatrix) is int m
                ? m == MatrixBt709
                : h >= 720;

            // With no matrix attribute the guess uses the coded height: 1280 × 720 is treated as
            // BT.709 and 640 × 480 as BT.601.
            return new Format(nv12, stride, h, x, y, viewW, viewH, bt709);
        }
        finally
        {
            Marshal.ReleaseComObject(type);
        }
    }

    /// <summary>
    /// An absent attribute surfaces as a COMException and becomes null, so callers can fall back
    /// with ??.
    /// </summary>
    static int? TryGetInt(IMFMediaType type, Guid key)
    {
        try
        {
            type.GetUINT32(key, out int v);
            return v;
        }
        catch (COMException)
        {
            return null;
        }
    }

    // MFVideoArea: due MFOffset (frazione e parte intera, 16 bit ciascuna),
    // poi larghezza e altezza a 32 bit.
    static (int x, int y, int w, int h)? Aperture(IMFMediaType type, Guid key)
    {
        try
        {
            // Sixteen bytes is one MFVideoArea; a shorter blob gives null.
            var buffer = new byte[16];
            type.GetBlob(key, buffer, buffer.Length, out int read);
            // Only the integer halves at bytes 2 and 6 are read; the fractional halves at bytes 0
            // and 4 are ignored.
            return read < 16 ? null
                : (BitConverter.ToInt16(buffer, 2), BitConverter.ToInt16(buffer, 6),
                    BitConverter.ToInt32(buffer, 8), BitConverter.ToInt32(buffer, 12));
        }
        catch (COMException)
        {
            return null;
        }
    }

    // La proprieta e` un PROPVARIANT: al byte 8 l'unione, vtType a 20 = I8.
    static long ReadDuration(IMFSourceReader reader)
    {
        IntPtr value = Marshal.AllocHGlobal(24);
        try
        {
            for (int i = 0; i < 24; i += 8)
            {
                Marshal.WriteInt64(value, i, 0);
            }

            reader.GetPresentationAttribute(MediaSource,
                MediaFoundationAttributes.MF_PD_DURATION, value);
            // The value is 100 ns units at offset 8, with 10,000 per millisecond: 1,234,560,000
            // becomes 123,456 ms.
            return Marshal.ReadInt64(value, 8) / 10_000L;
        }
        catch (COMException)
        {
            // A source that does not report a duration gives 0.
            return 0;
        }
        finally
        {
            Marshal.FreeHGlobal(value);
        }
    }

    /// <summary>
    /// Stride can be negative for bottom-up RGB32, and Left, Top, Width and Height describe the
    /// visible area inside the coded canvas.
    /// </summary>
    sealed record Format(
        bool Nv12,
        int Stride,
        int CodedHeight,
        int Left,
        int Top,
        int Width,
        int Height,
        bool Bt709);
}
