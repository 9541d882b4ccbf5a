using System.Text;

namespace ZALNEVIK.Core.Library;

/// <summary>
/// Which optional codec package a video needs: the video track's codec is read from the MP4 sample
/// description (<see cref="Mp4VideoTrack"/>) or from a Matroska file's codec ids.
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
            if (!IsMatroska(path))
                return Mp4VideoTrack.Read(path)?.Codec switch
                {
                    "av01" => Av1,
                    "hvc1" or "hev1" => Hevc,
                    "vp09" => Vp9,
                    _ => null,
                };
            using var s = File.OpenRead(path);
            return FromMatroska(s);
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
}
