/*
 * Writes an MP4 file with one H.264 video stream and one AAC audio stream through a Media
 * Foundation sink writer. The constructor starts Media Foundation, creates the writer, adds each
 * output stream and sets its input type, then calls BeginWriting. After that, callers push BGRA
 * frames through WriteVideo and interleaved 16-bit stereo PCM through WriteAudio. Both paths share
 * Write, which stamps each sample with times in 100 ns units derived from a frame index or a
 * sample-frame position. Dispose finalizes the file once and releases the writer.
 */
using System.Runtime.InteropServices;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace ZALNEVIK.Audio;

/// <summary>H.264 High + AAC in MP4, con timestamp dai frame GIÀ renderizzati. Nessun ffmpeg.</summary>
internal sealed class Mp4Writer : IDisposable
{
    public Mp4Writer(string path, int width, int height, int fps, int videoBitRate, int sampleRate)
    {
        // Each BGRA pixel takes 4 bytes, so a 1920x1080 frame is 8,294,400 bytes; WriteVideo
        // copies exactly this many bytes from the array.
        _frameBytes = width * height * 4;
        // Media Foundation times count 100 ns ticks, 10,000,000 per second; at 30 fps this is
        // 333,333 ticks, and the remainder is dropped.
        _frameTicks = 10_000_000L / fps;
        _sampleRate = sampleRate;
        // Startup has to run before any attribute, media type or sink writer is created below.
        MediaFoundationApi.Startup();
        IMFAttributes attr = MediaFoundationApi.CreateAttributes(3);
        attr.SetGUID(MediaFoundationAttributes.MF_TRANSCODE_CONTAINERTYPE, TranscodeContainerTypes.MFTranscodeContainerType_MPEG4);
        attr.SetUINT32(MediaFoundationAttributes.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
        // With throttling disabled the sink writer does not hold back the caller while its queue
        // grows.
        attr.SetUINT32(MediaFoundationAttributes.MF_SINK_WRITER_DISABLE_THROTTLING, 1);
        MediaFoundationInterop.MFCreateSinkWriterFromURL(path, null, attr, out _writer);
        // The attributes are needed only while the writer is being created, so they are released
        // right after.
        Marshal.ReleaseComObject(attr);

        // The stream is added with its encoded output type first; the input type set afterwards on
        // the same stream index is what WriteVideo actually supplies.
        IMFMediaType outVideo = VideoType(VideoH264, width, height, fps);
        outVideo.SetUINT32(MediaFoundationAttributes.MF_MT_AVG_BITRATE, videoBitRate);
        outVideo.SetUINT32(Mpeg2Profile, H264High);
        _writer.AddStream(outVideo, out _videoStream);
        // Input BGRA: stride di riga = larghezza*4.
        IMFMediaType inVideo = VideoType(VideoRgb32, width, height, fps);
        // A positive default stride tells Media Foundation that RGB rows run top-down, one width*4
        // row after another.
        inVideo.SetUINT32(DefaultStride, width * 4);
        _writer.SetInputMediaType(_videoStream, inVideo, null);

        IMFMediaType outAudio = MediaFoundationApi.CreateMediaType();
        outAudio.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Audio);
        outAudio.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, AudioSubtypes.MFAudioFormat_AAC);
        outAudio.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
        outAudio.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_SAMPLES_PER_SECOND, sampleRate);
        outAudio.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_NUM_CHANNELS, 2);
        outAudio.SetUINT32(MediaFoundationAttributes.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, AacBytesPerSecond);
        _writer.AddStream(outAudio, out _audioStream);
        // The input is 16-bit stereo, so WriteAudio data is 4 bytes per sample frame.
        _writer.SetInputMediaType(_audioStream, MediaFoundationApi.CreateMediaTypeFromWaveFormat(new WaveFormat(sampleRate, 16, 2)), null);
        // BeginWriting comes only after both streams and their input types are set, because no
        // streams can be added once writing starts.
        _writer.BeginWriting();
    }

    /// <summary>
    /// The time is the frame index times the frame length, so frame 90 at 30 fps starts at
    /// 29,999,970 ticks.
    /// </summary>
    public void WriteVideo(byte[] bgra, int index) => Write(_videoStream, bgra, _frameBytes, index * _frameTicks, _frameTicks);

    /// <summary>
    /// Both time and duration multiply before dividing to keep precision: at 48,000 Hz, 4,800 bytes
    /// are 1,200 frames, which gives a duration of 250,000 ticks (25 ms).
    /// </summary>
    public void WriteAudio(byte[] pcm, int bytes, long frame) => Write(_audioStream, pcm, bytes, frame * 10_000_000L / _sampleRate,
        bytes / 4 * 10_000_000L / _sampleRate);

    /// <summary>
    /// The _finalized flag makes repeated Dispose calls do nothing, and the finally block releases
    /// the writer even if DoFinalize throws.
    /// </summary>
    public void Dispose()
    {
        if (_finalized)
            return;
        _finalized = true;
        try { _writer.DoFinalize(); }
        finally { Marshal.ReleaseComObject(_writer); }
    }

    /// <summary>
    /// Copies the data into a new buffer of exactly the given size, attaches that buffer to a
    /// sample with the given time and duration, and passes the sample to the writer; both COM
    /// objects are released whatever happens.
    /// </summary>
    private void Write(int stream, byte[] data, int bytes, long time, long duration)
    {
        IMFMediaBuffer buf = MediaFoundationApi.CreateMemoryBuffer(bytes);
        IMFSample sample = MediaFoundationApi.CreateSample();
        try
        {
            buf.Lock(out IntPtr ptr, out int _, out int _);
            Marshal.Copy(data, 0, ptr, bytes);
            buf.Unlock();
            // A new buffer reports zero valid bytes until its current length is set.
            buf.SetCurrentLength(bytes);
            sample.AddBuffer(buf);
            sample.SetSampleTime(time);
            sample.SetSampleDuration(duration);
            _writer.WriteSample(stream, sample);
        }
        finally
        {
            Marshal.ReleaseComObject(sample);
            Marshal.ReleaseComObject(buf);
        }
    }

    // Subtype video e attributi di tipo non esposti da MediaFoundationAttributes (GUID ufficiali Microsoft).
    private static readonly Guid VideoH264 = new("34363248-0000-0010-8000-00aa00389b71"); // MFVideoFormat_H264
    private static readonly Guid VideoRgb32 = new("00000016-0000-0010-8000-00aa00389b71"); // MFVideoFormat_RGB32
    private static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d"); // MF_MT_FRAME_SIZE
    private static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0"); // MF_MT_FRAME_RATE
    private static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6"); // MF_MT_PIXEL_ASPECT_RATIO
    private static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd"); // MF_MT_INTERLACE_MODE
    private static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6"); // MF_MT_DEFAULT_STRIDE
    private static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036"); // MF_MT_MPEG2_PROFILE

    // Profilo H.264 High (eAVEncH264VProfile_High).
    private const int H264High = 100;
    private const int Progressive = 2, AacBytesPerSecond = 24000; // 192 kb/s

    private readonly IMFSinkWriter _writer;
    private readonly int _videoStream, _audioStream, _frameBytes, _sampleRate;
    private readonly long _frameTicks;
    private bool _finalized;

    /// <summary>
    /// Builds the settings that the input and output video types share, so both agree on size,
    /// rate, square pixels and progressive scan; each caller then adds its own extras.
    /// </summary>
    private static IMFMediaType VideoType(Guid subtype, int width, int height, int fps)
    {
        IMFMediaType t = MediaFoundationApi.CreateMediaType();
        t.SetGUID(MediaFoundationAttributes.MF_MT_MAJOR_TYPE, MediaTypes.MFMediaType_Video);
        t.SetGUID(MediaFoundationAttributes.MF_MT_SUBTYPE, subtype);
        t.SetUINT32(InterlaceMode, Progressive);
        t.SetUINT64(FrameSize, Pack(width, height));
        t.SetUINT64(FrameRate, Pack(fps, 1));
        t.SetUINT64(PixelAspectRatio, Pack(1, 1));
        return t;
    }

    /// <summary>
    /// The low value is cast to uint so that it is not sign-extended: Pack(1920, 1080) = 1920
    /// &lt;&lt; 32 | 1080 = 8,246,337,209,400.
    /// </summary>
    private static long Pack(int high, int low) => ((long)high << 32) | (uint)low;
}
