/*
 * Turns raw capture buffers into float samples, either as interleaved stereo or as one mono
 * channel. Both entry points build a Reader from the WaveFormat, derive the whole-frame count from
 * the byte length, and pull each sample through Reader.Sample, which picks the decoding by sample
 * width and float flag.
 */
using System;
using System.Numerics;
using NAudio.Dmo;
using NAudio.Wave;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.Audio;

/// <summary>
/// Conversione in Float32 dei buffer di cattura.
/// </summary>
internal static class CaptureFormat
{
    /// <summary>Stereo interleaved dai formati PCM 16/24/32 e Float.</summary>
    public static float[] ToStereo(byte[] buffer, int bytes, WaveFormat fmt)
    {
        var r = new Reader(fmt);
        // Trailing bytes that do not fill a whole frame are dropped; e.g. 1000 bytes of 16-bit
        // stereo (4-byte frames) give 250 frames.
        int frames = bytes / r.FrameBytes;
        var stereo = new float[2 * frames];
        for (int i = 0; i < frames; i++)
        {
            float left = r.Sample(buffer, i, 0);
            stereo[2 * i] = left;
            // Mono input is copied to both sides; with more than two channels only the first two
            // are read.
            stereo[2 * i + 1] = r.Channels > 1 ? r.Sample(buffer, i, 1) : left;
        }

        return stereo;
    }

    /// <summary>Canale in mono: sinistro, destro o somma dei due.</summary>
    public static int ToMono(byte[] buffer, int bytes, WaveFormat fmt, int channel, ref float[] dest)
    {
        var r = new Reader(fmt);
        int frames = bytes / r.FrameBytes;
        // dest is replaced only when too small, so a caller reusing the array avoids an allocation
        // per buffer; the return value, not dest.Length, tells how many entries are valid.
        if (dest.Length < frames) dest = new float[frames];
        bool stereo = r.Channels > 1;
        for (int i = 0; i < frames; i++)
        {
            // Any channel value other than Left or Right averages both channels; for mono input
            // the channel argument has no effect.
            dest[i] = stereo
                ? channel switch
                {
                    VoiceFxChannels.Left => r.Sample(buffer, i, 0),
                    VoiceFxChannels.Right => r.Sample(buffer, i, 1),
                    _ => (r.Sample(buffer, i, 0) + r.Sample(buffer, i, 1)) * 0.5f,
                }
                : r.Sample(buffer, i, 0);
        }

        return frames;
    }

    private readonly struct Reader
    {
        private readonly int _bytesPerSample;
        private readonly bool _isFloat;

        public Reader(WaveFormat fmt)
        {
            Channels = Math.Max(1, fmt.Channels);
            // Integer division: widths below 8 bits give 0 and are raised to 1 byte.
            _bytesPerSample = Math.Max(1, fmt.BitsPerSample / 8);
            FrameBytes = Channels * _bytesPerSample;
            _isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat
                || fmt is WaveFormatExtensible ext && ext.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
        }

        public int Channels { get; }
        public int FrameBytes { get; }

        public float Sample(byte[] b, int frame, int channel)
        {
            int p = frame * FrameBytes + channel * _bytesPerSample;
            // 24-bit samples are placed in the top 24 bits of an int, so the sign comes from the
            // last byte and dividing by 2^31 maps every width to [-1, 1); widths other than 2, 3
            // or 4 bytes yield 0.
            return _bytesPerSample switch
            {
                4 => _isFloat ? BitConverter.ToSingle(b, p) : BitConverter.ToInt32(b, p) / 2147483648f,
                3 => ((b[p] << 8) | (b[p + 1] << 16) | (b[p + 2] << 24)) / 2147483648f,
                2 => BitConverter.ToInt16(b, p) / 32768f,
                _ => 0f,
            };
        }
    }
}
