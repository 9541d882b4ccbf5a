/*
 * Decodes the AV1 track of an MP4 file through libdav1d, loaded at runtime, and hands out frames
 * as BGRA pixels. TryOpen reads the track index and opens a decoder only for an av01 track with
 * samples; the native settings, data and picture structures are raw memory blocks read and written
 * at the named offsets. Next reads compressed samples from the file into the native data block,
 * feeds them to the decoder and keeps the decoded picture referenced until the next Next, Seek or
 * Dispose; CopyTo converts that held picture. Seek flushes the decoder and restarts from the
 * keyframe for the requested time.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Recording;

namespace ZALNEVIK.Audio;

/// <summary>
/// Video AV1 via libdav1d, libreria nativa caricata dinamicamente.
/// Niente API managed: Dav1dPicture e' di 512 byte e i suoi campi sono
/// letti via puntatore con costanti nominate.
/// </summary>
internal sealed unsafe class Dav1dSource : IVideoSource
{
    private const string Lib = "libdav1d-7.dll";
    private const int EAgain = -11;
    private const int SettingsSize = 256;
    private const int DataSize = 72;
    private const int PictureSize = 512;

    // Settings: il numero di thread e' il primo campo.
    private const int SettingsThreads = 0;

    // Data: size dopo il puntatore ai byte; timestamp e duration int64.
    private const int DataSz = 8;
    private const int DataTimestamp = 24;
    private const int DataDuration = 32;

    // Picture: header di sequenza, puntatori ai piani, stride, parametri
    // dell'immagine e proprieta' del dato d'origine.
    private const int PicSeqHeader = 0;
    private const int PicData = 16;
    private const int PicStride = 40;
    private const int PicWidth = 56;
    private const int PicHeight = 60;
    private const int PicLayout = 64;
    private const int PicBits = 68;
    private const int PicTimestamp = 72;          // int64, unita' della traccia
    private const int PicDuration = 80;           // int64, idem
    private const int SeqMatrix = 24;
    private const int SeqColorRange = 33;

    private const int LayoutI400 = 0, LayoutI420 = 1, LayoutI422 = 2;
    private const int MatrixBt709 = 1, MatrixUnknown = 2, MatrixBt2020 = 9;
    private const int MaxErrors = 100;

    /// <summary>
    /// Loading is tried once, on first use of Available, and the result is cached for the process;
    /// when it fails TryOpen returns null before any DllImport call is reached.
    /// </summary>
    private static readonly Lazy<bool> Loaded = new(() =>
        NativeLibrary.TryLoad(Lib, typeof(Dav1dSource).Assembly, null, out _));
    public static bool Available => Loaded.Value;

    public static Dav1dSource? TryOpen(string path)
    {
        if (!Available) return null;
        var track = Mp4VideoTrack.Read(path);
        return track is not null && track.Codec == "av01" && track.Count > 0
            ? new Dav1dSource(path, track) : null;
    }

    private readonly Mp4VideoTrack _track;
    private readonly FileStream _file;
    private nint _ctx;
    /// <summary>
    /// Reused Y, U and V plane buffer for CopyTo, grown only when a frame needs more room.
    /// </summary>
    private byte[] _planes = Array.Empty<byte>();
    private readonly byte* _data;      // Dav1dData in memoria nativa
    private readonly byte* _picture;   // Dav1dPicture riempito da dav1d
    /// <summary>
    /// True while _picture holds a reference from dav1d_get_picture that must be released with
    /// dav1d_picture_unref.
    /// </summary>
    private bool _hasPicture;
    private bool _disposed;
    private int _next;                 // prossimo campione da inviare

    private Dav1dSource(string path, Mp4VideoTrack track)
    {
        _track = track;
        Width = track.Width;
        Height = track.Height;
        _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Zeroed so the data block starts with size 0, which Pending reads as nothing to send.
        _data = (byte*)NativeMemory.AllocZeroed((nuint)DataSize);
        _picture = (byte*)NativeMemory.AllocZeroed((nuint)PictureSize);

        var settings = (byte*)NativeMemory.AllocZeroed((nuint)SettingsSize);
        try
        {
            Native.dav1d_default_settings(settings);
            *(int*)(settings + SettingsThreads) = Math.Clamp(Environment.ProcessorCount / 2, 1, 8);
            nint ctx;
            int r = Native.dav1d_open(&ctx, settings);
            if (r < 0) throw new InvalidOperationException($"dav1d non si apre ({r})");
            _ctx = ctx;
            SendConfig();
        }
        catch
        {
            // Dispose copes with a partly built object: _ctx is still 0 if dav1d_open failed, so
            // only the native blocks and the file are freed.
            Dispose();
            throw;
        }
        finally
        {
            // The settings block is only needed by dav1d_open and is freed on both success and
            // failure.
            NativeMemory.Free(settings);
        }
    }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public long DurationMs => _track.DurationMs;

    /// <summary>
    /// Size field of the native data block; nonzero while bytes of the current sample or
    /// configuration are still waiting to be accepted by the decoder.
    /// </summary>
    private nuint Pending => (nuint)(*(nint*)(_data + DataSz));

    public void Seek(long ms)
    {
        // Order matters: the held picture and any unsent data are released before the flush, then
        // the configuration is sent again so the decoder has it before the keyframe that _next now
        // points to.
        ReleasePicture();
        Native.dav1d_data_unref(_data);
        Native.dav1d_flush(_ctx);
        SendConfig();
        _next = _track.KeyFrameAt(ms);
    }

    private void Fill(int i)
    {
        // The buffer of the sample's size belongs to the data block; the sample bytes are read
        // straight into it from the track offset, and the timestamp and duration, in track units,
        // are stored so the picture decoded from it carries them back.
        byte* p = Native.dav1d_data_create(_data, (nuint)_track.Sizes[i]);
        if (p == null) throw new OutOfMemoryException("dav1d: memoria per il campione");
        _file.Position = _track.Offsets[i];
        _file.ReadExactly(new Span<byte>(p, _track.Sizes[i]));
        *(long*)(_data + DataTimestamp) = _track.Times[i];
        *(long*)(_data + DataDuration) = _track.Durations[i];
    }

    private void SendConfig()
    {
        // An empty configuration sends nothing; if the decoder rejects it, the data is released so
        // no stale bytes stay pending.
        if (_track.Config.Length == 0) return;
        byte* p = Native.dav1d_data_create(_data, (nuint)_track.Config.Length);
        if (p == null) return;
        _track.Config.CopyTo(new Span<byte>(p, _track.Config.Length));
        if (Native.dav1d_send_data(_ctx, _data) < 0) Native.dav1d_data_unref(_data);
    }

    private void ReleasePicture()
    {
        if (_hasPicture) Native.dav1d_picture_unref(_picture);
        _hasPicture = false;
    }

    /// <summary>
    /// Invia campioni finche' dav1d non restituisce un'immagine o la traccia
    /// non e' esaurita.
    /// </summary>
    public bool Next(out long ms, out long endMs)
    {
        ReleasePicture();
        int errors = 0;
        int g;
        // The loop ends with false only when every sample has been sent, nothing is pending and
        // the decoder answers EAgain, so no picture is left to drain.
        do
        {
            // A new sample is loaded only once the previous one has been fully accepted, so one
            // sample is in flight at a time.
            if (Pending == 0 && _next < _track.Count) Fill(_next++);
            if (Pending > 0)
            {
                // On EAgain the data stays pending and is resent on a later pass, after a picture
                // has been taken out; other failures discard the sample.
                int r = Native.dav1d_send_data(_ctx, _data);
                // dati rifiutati: vanno rilasciati
                if (r < 0 && r != EAgain) Native.dav1d_data_unref(_data);
            }
            // Return 0 means a picture was produced; its timestamp and duration come from the
            // sample data and are converted to milliseconds by the track.
            g = Native.dav1d_get_picture(_ctx, _picture);
            if (g == 0)
            {
                _hasPicture = true;
                Width = *(int*)(_picture + PicWidth);
                Height = *(int*)(_picture + PicHeight);
                long pts = *(long*)(_picture + PicTimestamp);
                ms = _track.Ms(pts);
                endMs = _track.Ms(pts + *(long*)(_picture + PicDuration));
                return true;
            }
            // Errors other than EAgain are tolerated up to MaxErrors within one call; the 101st
            // throws.
            if (g != EAgain && ++errors > MaxErrors)
                throw new InvalidDataException($"dav1d: errore {g}");
        } while (Pending > 0 || _next < _track.Count || g != EAgain);

        ms = endMs = 0;
        return false;
    }

    public void CopyTo(byte[] pixels)
    {
        if (!_hasPicture) return;
        int width = *(int*)(_picture + PicWidth);
        int height = *(int*)(_picture + PicHeight);
        int layout = *(int*)(_picture + PicLayout);
        int bits = *(int*)(_picture + PicBits);
        long stride = *(long*)(_picture + PicStride);
        long chroma = *(long*)(_picture + PicStride + 8);
        // The luma stride must be positive and at most int.MaxValue / 8, so the int casts below
        // keep its value.
        if (stride <= 0 || chroma < 0 || stride > int.MaxValue / 8)
            throw new InvalidDataException("fotogramma con righe inattese");

        bool subX = layout is LayoutI420 or LayoutI422;
        int subY = layout == LayoutI420 ? 1 : 0;
        int ySize = (int)stride * height;
        // Chroma planes exist except in I400; with 4:2:0 their row count is rounded up, e.g.
        // height 1081 gives (1081 + 1) >> 1 = 541 rows, while the other layouts keep the full
        // height.
        int cSize = layout == LayoutI400 ? 0 : (int)chroma * ((height + subY) >> subY);
        // Planes are packed back to back as Y, U, V, so U starts at ySize and V at ySize + cSize.
        if (_planes.Length < ySize + 2 * cSize) _planes = new byte[ySize + 2 * cSize];
        var data = (nint*)(_picture + PicData);
        Marshal.Copy(data[0], _planes, 0, ySize);
        if (cSize > 0)
        {
            Marshal.Copy(data[1], _planes, ySize, cSize);
            Marshal.Copy(data[2], _planes, ySize + cSize, cSize);
        }

        // Matrix from the sequence header. When the header is missing or the
        // value is unspecified, BT.709 is used from 720 lines up, BT.601 below.
        byte* seq = (byte*)*(nint*)(_picture + PicSeqHeader);
        // Matrix values 1 and 9 or above select BT.709 at any height; any other specified value
        // selects BT.601. Full range is used only when a header exists and its range byte is
        // nonzero.
        int matrix = (nuint)seq == 0 ? MatrixUnknown : *(int*)(seq + SeqMatrix);
        bool fullRange = (nuint)seq != 0 && seq[SeqColorRange] != 0;
        bool bt709 = matrix is >= MatrixBt2020 or MatrixBt709
                     || (matrix == MatrixUnknown && height >= 720);
        // Missing chroma planes are passed as offset -1; subX and subY are the horizontal and
        // vertical shifts of the chroma planes.
        VideoFrames.YuvToBgra(_planes, (int)stride,
            cSize > 0 ? ySize : -1, cSize > 0 ? ySize + cSize : -1, (int)chroma,
            subX ? 1 : 0, subY, bits, width,
            height, pixels, bt709, fullRange);
    }

    public void Dispose()
    {
        // A second call returns at once, so native memory and the file are released only once.
        if (_disposed) return;
        _disposed = true;
        if (_ctx != 0)
        {
            ReleasePicture();
            Native.dav1d_data_unref(_data);
            nint ctx = _ctx;
            // dav1d_close takes the address of the context pointer; a local copy is passed and
            // _ctx is zeroed afterwards.
            Native.dav1d_close(&ctx);
            _ctx = 0;
        }
        NativeMemory.Free(_data);
        NativeMemory.Free(_picture);
        _file.Dispose();
    }

    private static unsafe class Native
    {
        [DllImport(Lib)] public static extern void dav1d_default_settings(byte* settings);
        [DllImport(Lib)] public static extern int dav1d_open(nint* ctx, byte* settings);
        [DllImport(Lib)] public static extern void dav1d_close(nint* ctx);
        [DllImport(Lib)] public static extern void dav1d_flush(nint ctx);
        [DllImport(Lib)] public static extern byte* dav1d_data_create(byte* data, nuint size);
        [DllImport(Lib)] public static extern void dav1d_data_unref(byte* data);
        [DllImport(Lib)] public static extern int dav1d_send_data(nint ctx, byte* data);
        [DllImport(Lib)] public static extern int dav1d_get_picture(nint ctx, byte* picture);
        [DllImport(Lib)] public static extern void dav1d_picture_unref(byte* picture);
    }
}
