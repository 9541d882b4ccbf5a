using System;

namespace ZALNEVIK.Core.Library;

/// <summary>
/// Where the audio inside an MP3 file actually is: a leading ID3v2 tag and trailing
/// ID3v1/Lyrics3v2 tags are excluded from the audio slice.
/// </summary>
public readonly record struct Mp3AudioInfo(
    int AudioStart,   // byte offset of the first frame header
    long AudioLength, // bytes from AudioStart to the end of the audio, tag tail cut off
    long DurationMs,  // from the VBR header frame when there is one, else the constant-bitrate estimate
    bool IsMp3        // one frame header confirmed again a complete frame later; without it AudioStart is
                      // the end of the leading ID3v2 tag (0 when there is none)
);

public static class Mp3Info
{
    /// <summary>
    /// Analyzes the head and tail slices of a file; no file I/O here. <paramref name="tail"/> is
    /// the last bytes of the file; <paramref name="fileLength"/> is the file's full size.
    /// </summary>
    public static Mp3AudioInfo Analyze(byte[] head, byte[] tail, long fileLength)
    {
        // A tagged file may contain bytes inside the ID3v2 tag that look like a frame sync, so
        // the frame search starts after the tag.
        int start = 0;
        if (head.Length >= 10 && head[0] == (byte)'I' && head[1] == (byte)'D' && head[2] == (byte)'3')
        {
            // synchsafe int: 7 bits per byte
            start = 10 + ((head[6] & 0x7F) << 21 | (head[7] & 0x7F) << 14 | (head[8] & 0x7F) << 7 | (head[9] & 0x7F));
            if ((head[5] & 0x10) != 0) start += 10; // "footer present": 10 trailing bytes after the tag
        }

        long tailTag = TailTagBytes(tail);

        // Clamped to head.Length, so a tag larger than the head slice makes the loop run zero
        // times and falls through to the unconfirmed result.
        for (int i = Math.Min(start, head.Length); i + 4 <= head.Length; i++)
        {
            if (!TryHeader(head, i, out var h)) continue;
            // One header can match by chance inside compressed audio, so the header a whole
            // frame later must agree too.
            int nextFrame = i + h.FrameLength;
            // When the next header lies past the end of the head, the single match is accepted
            // unconfirmed.
            if (nextFrame + 4 <= head.Length && !TryHeader(head, nextFrame, out _)) continue;

            // Clamped at zero for a tail tag length or head offset larger than the file.
            long audioLength = Math.Max(0L, fileLength - i - tailTag);
            long? vbr = VbrDurationMs(head, i, h);
            // Bitrate is in kbps, so bytes*8/kbps gives milliseconds: 4,000,000 bytes at 128 kbps
            // is 250,000 ms.
            long duration = vbr ?? (h.BitrateKbps > 0 ? audioLength * 8 / h.BitrateKbps : 0L);
            return new Mp3AudioInfo(i, audioLength, duration, true);
        }

        // No confirmed frame inside the head: the audio is taken to start right after the tag.
        return new Mp3AudioInfo(start, Math.Max(0L, fileLength - start - tailTag), 0L, false);
    }

    /// <summary>Fixed MPEG audio Layer III frame header test.</summary>
    private static bool TryHeader(byte[] b, int i, out FrameHeader h)
    {
        h = default;
        // Frame sync: 11 set bits across the first two bytes.
        if (b[i] != 0xFF || (b[i + 1] & 0xE0) != 0xE0) return false;
        int version = (b[i + 1] >> 3) & 3, layer = (b[i + 1] >> 1) & 3;
        if (version == 1 || layer != 1) return false; // reserved version; only Layer III
        int bitrateIndex = (b[i + 2] >> 4) & 0xF, sampleIndex = (b[i + 2] >> 2) & 3;
        if (bitrateIndex is 0 or 15 || sampleIndex == 3) return false;
        int padding = (b[i + 2] >> 1) & 1;
        bool mono = ((b[i + 3] >> 6) & 3) == 3;

        int bitrate = (version == 3 ? BitratesV1L3 : BitratesV2L3)[bitrateIndex];
        int sampleRate = SampleRates[version][sampleIndex];
        // Example: MPEG 1 at 128 kbps, 44100 Hz, no padding gives 144*128000/44100 = 417 bytes.
        int frameLength = (version == 3 ? 144 : 72) * bitrate * 1000 / sampleRate + padding;
        // Rejects implausibly short frames so the next-header check does not land almost on the
        // same bytes.
        if (frameLength < 24) return false;
        h = new FrameHeader(version, bitrate, sampleRate, mono, frameLength, version == 3 ? 1152 : 576);
        return true;
    }

    /// <summary>
    /// The VBR header frame (Xing/Info/VBRI): its frame count gives the exact duration. CBR
    /// files have none and fall back to the bitrate estimate.
    /// </summary>
    private static long? VbrDurationMs(byte[] b, int frameStart, FrameHeader h)
    {
        // Xing position: offset of the Xing tag inside the frame, after the side information
        int xing = frameStart + 4 + (h.Version == 3 ? (h.Mono ? 17 : 32) : (h.Mono ? 9 : 17));
        if (xing + 12 <= b.Length && (Match(b, xing, "Xing") || Match(b, xing, "Info")))
        {
            int flags = BigEndian(b, xing + 4);
            if ((flags & 0x1) != 0) // frame count present
            {
                // Read as unsigned so a count with the top bit set is not negative.
                long frames = (uint)BigEndian(b, xing + 8);
                // Example: 10,000 frames * 1152 samples * 1000 / 44100 Hz = 261,224 ms.
                if (frames > 0) return frames * h.SamplesPerFrame * 1000L / h.SampleRate;
            }
        }
        // VBRI sits at a fixed offset after the frame header
        int vbri = frameStart + 4 + 32;
        if (vbri + 18 <= b.Length && Match(b, vbri, "VBRI"))
        {
            long frames = (uint)BigEndian(b, vbri + 14);
            if (frames > 0) return frames * h.SamplesPerFrame * 1000L / h.SampleRate;
        }
        return null;
    }

    /// <summary>Bytes of tag at the end of the file: ID3v1 (fixed 128) last, and a Lyrics3v2
    /// block before it or at the very end.</summary>
    private static long TailTagBytes(byte[] tail)
    {
        int length = tail.Length;
        long cut = 0;
        // ID3v1 is always the last 128 bytes; a Lyrics3v2 block is looked for just before it.
        if (length >= 128 && Match(tail, length - 128, "TAG")) { length -= 128; cut += 128; }
        // Lyrics3v2 ends with a 6-digit ASCII size followed by "LYRICS200"; the cut is that size
        // plus those 15 bytes.
        if (length >= 15 && Match(tail, length - 9, "LYRICS200")
            && int.TryParse(System.Text.Encoding.Latin1.GetString(tail, length - 15, 6), out int bodyLength))
            cut += bodyLength + 15;
        return cut;
    }

    private static bool Match(byte[] b, int at, string ascii)
    {
        // Out-of-range offsets count as no match, so callers can probe near the slice edges
        // without their own checks.
        if (at < 0 || at + ascii.Length > b.Length) return false;
        for (int i = 0; i < ascii.Length; i++) if (b[at + i] != ascii[i]) return false;
        return true;
    }

    /// <summary>
    /// Bytes above 0x7F in the first position give a negative int; callers cast to uint where the
    /// value is a count.
    /// </summary>
    private static int BigEndian(byte[] b, int at) =>
        b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

    private readonly record struct FrameHeader(
        int Version, int BitrateKbps, int SampleRate, bool Mono, int FrameLength, int SamplesPerFrame);

    private static readonly int[] BitratesV1L3 = [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0];
    private static readonly int[] BitratesV2L3 = [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0];
                                                    // by version bits (0 = MPEG 2.5, 2 = MPEG 2, 3 = MPEG 1); 1 is reserved
    private static readonly int[][] SampleRates = [[11025, 12000, 8000], [], [22050, 24000, 16000], [44100, 48000, 32000]];
}
