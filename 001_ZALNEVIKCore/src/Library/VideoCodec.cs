using System.Buffers.Binary;
using System.Text;

namespace ZALNEVIK.Core.Library;

/// <summary>
/// Which optional codec package a video needs: the video track's codec is read from the MP4 box
/// tree or from a Matroska file's codec ids.
/// </summary>
public static class VideoCodec
{
    public static readonly CodecExtension Av1 = new("AV1 Video Extension", "9MVZQVXJBQ9V", "Microsoft.AV1VideoExtension", true);
    public static readonly CodecExtension Hevc = new("HEVC Video Extensions", "9NMZLZ57R3T7", "Microsoft.HEVCVideoExtension", false);
    public static readonly CodecExtension Vp9 = new("VP9 Video Extensions", "9N4D0MSMP0PT", "Microsoft.VP9VideoExtensions", true);

    /// <summary>How much of a Matroska file is searched for the track's codec id.</summary>
    private const int MatroskaProbeBytes = 1 << 20;

    /// <summary>Matroska (.mkv) and WebM files, which the built-in MP4 reader does not open.</summary>
    public static bool IsMatroska(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".mkv" or ".webm";

    /// <summary>The codec package the file's video needs, or null when it needs none or the file
    /// cannot be read.</summary>
    public static CodecExtension? RequiredExtension(string path)
    {
        if (!VideoFile.IsVideoPath(path)) return null;
        try
        {
            using var s = File.OpenRead(path);
            return IsMatroska(path) ? FromMatroska(s) : FromMp4(s, s.Length, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static CodecExtension? FromMatroska(Stream s)
    {
        var buffer = new byte[(int)Math.Min(s.Length, MatroskaProbeBytes)];
        s.ReadExactly(buffer);
        // Codec ids are stored as plain ASCII strings in the track entries near the start.
        var text = Encoding.ASCII.GetString(buffer);
        return text.Contains("V_AV1") ? Av1
            : text.Contains("V_MPEGH/ISO/HEVC") ? Hevc
            : text.Contains("V_VP9") ? Vp9
            : null;
    }

    /// <summary>Walks the boxes between the stream position and <paramref name="end"/>, down
    /// moov/trak/mdia/minf/stbl, and reads each sample description's format.</summary>
    private static CodecExtension? FromMp4(Stream s, long end, int depth)
    {
        Span<byte> head = stackalloc byte[16];
        while (s.Position + 8 <= end)
        {
            long start = s.Position;
            s.ReadExactly(head[..8]);
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            string type = Encoding.ASCII.GetString(head[4..8]);
            if (size == 1)
            {
                s.ReadExactly(head[8..16]);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(head[8..]);
            }
            else if (size == 0) size = end - start;
            if (size < 8 || start + size > end) return null;

            if (depth < 5 && type is "moov" or "trak" or "mdia" or "minf" or "stbl")
            {
                if (FromMp4(s, start + size, depth + 1) is { } found) return found;
            }
            else if (type == "stsd" && size >= 24)
            {
                // version/flags and entry count, then the first entry's size and format
                s.ReadExactly(head[..16]);
                var codec = Encoding.ASCII.GetString(head[12..16]) switch
                {
                    "av01" => Av1,
                    "hvc1" or "hev1" => Hevc,
                    "vp09" => Vp9,
                    _ => null,
                };
                if (codec is not null) return codec;
            }
            s.Position = start + size;
        }
        return null;
    }
}
