using System.Buffers.Binary;
using System.Text;

namespace ZALNEVIK.Core.Library;

/// <summary>
/// The first video track of an MP4 (ISO BMFF) file, read from its sample tables: where each
/// sample sits in the file, how big it is, when it shows and which samples are key frames, plus
/// the codec's configuration record. A decoder then reads the samples itself.
/// </summary>
public sealed class Mp4VideoTrack
{
    private const int MaxMoovBytes = 64 << 20;

    private long _timescale;
    private bool[]? _sync;   // null: every sample is a key frame (no stss box)

    /// <summary>The sample entry's four-character code, e.g. <c>av01</c> or <c>avc1</c>.</summary>
    public string Codec { get; private set; } = "";
    public int Width { get; private set; }
    public int Height { get; private set; }
    public long DurationMs { get; private set; }
    public int Count => Sizes.Length;
    public int[] Sizes { get; private set; } = [];
    /// <summary>File position of each sample.</summary>
    public long[] Offsets { get; private set; } = [];
    /// <summary>Presentation time of each sample, in track units (see <see cref="Ms"/>).</summary>
    public long[] Times { get; private set; } = [];
    public long[] Durations { get; private set; } = [];
    /// <summary>The configuration OBUs of the av1C box (empty for other codecs).</summary>
    public byte[] Config { get; private set; } = [];

    /// <summary>Track units to milliseconds.</summary>
    public long Ms(long trackUnits) => trackUnits * 1000 / _timescale;

    /// <summary>The key frame at or before <paramref name="ms"/>; the first sample if there is none.</summary>
    public int KeyFrameAt(long ms)
    {
        long t = ms * _timescale / 1000;
        int key = 0;
        for (int i = 0; i < Count; i++)
            if (Times[i] <= t && (_sync is null || _sync[i])) key = i;
        return key;
    }

    /// <summary>The file's first video track; null when the file is no MP4 or has no video.</summary>
    public static Mp4VideoTrack? Read(string path)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (TopLevel(file, "moov") is not { } moov) return null;
            foreach (var trak in Boxes(moov, 0, moov.Length).Where(b => b.Type == "trak"))
            {
                var mdia = Child(moov, trak, "mdia");
                var hdlr = Child(moov, mdia, "hdlr");
                // hdlr: version and flags, pre_defined, then the handler type.
                if (Encoding.ASCII.GetString(moov, hdlr.Body + 8, 4) != "vide") continue;
                return Parse(moov, mdia);
            }
            return null;
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException or ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            return null;
        }
    }

    private static Mp4VideoTrack Parse(byte[] d, Box mdia)
    {
        var track = new Mp4VideoTrack();
        var mdhd = Child(d, mdia, "mdhd");
        bool v1 = d[mdhd.Body] == 1;
        track._timescale = U32(d, mdhd.Body + (v1 ? 20 : 12));
        long duration = v1 ? (long)U64(d, mdhd.Body + 24) : U32(d, mdhd.Body + 16);
        if (track._timescale <= 0) throw new InvalidDataException("mdhd without a timescale");

        var stbl = Child(d, Child(d, mdia, "minf"), "stbl");

        // stsd: the first sample entry names the codec; a visual entry has width and height at
        // 24 and its own boxes after 78 bytes.
        var stsd = Child(d, stbl, "stsd");
        var entry = Boxes(d, stsd.Body + 8, stsd.End).First();
        track.Codec = entry.Type;
        track.Width = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(entry.Body + 24));
        track.Height = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(entry.Body + 26));
        if (Boxes(d, entry.Body + 78, entry.End).FirstOrDefault(b => b.Type == "av1C") is { Type: not null } av1c)
            track.Config = d[(av1c.Body + 4)..av1c.End];

        // stsz: one size for all, or one per sample.
        var stsz = Child(d, stbl, "stsz");
        uint common = U32(d, stsz.Body + 4);
        int count = checked((int)U32(d, stsz.Body + 8));
        var sizes = new int[count];
        for (int i = 0; i < count; i++)
            sizes[i] = checked((int)(common != 0 ? common : U32(d, stsz.Body + 12 + 4 * i)));
        track.Sizes = sizes;

        // stts: decode times as runs of equal durations; ctts moves them to presentation times.
        var times = new long[count];
        var durations = new long[count];
        var stts = Child(d, stbl, "stts");
        long dts = 0;
        int s = 0;
        for (int e = 0, n = (int)U32(d, stts.Body + 4); e < n; e++)
        {
            uint run = U32(d, stts.Body + 8 + 8 * e), delta = U32(d, stts.Body + 12 + 8 * e);
            for (uint k = 0; k < run && s < count; k++, s++)
            {
                times[s] = dts;
                durations[s] = delta;
                dts += delta;
            }
        }
        if (Find(d, stbl, "ctts") is { Type: not null } ctts)
        {
            s = 0;
            for (int e = 0, n = (int)U32(d, ctts.Body + 4); e < n; e++)
            {
                uint run = U32(d, ctts.Body + 8 + 8 * e);
                int offset = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(ctts.Body + 12 + 8 * e));
                for (uint k = 0; k < run && s < count; k++, s++) times[s] += offset;
            }
        }
        track.Times = times;
        track.Durations = durations;

        if (Find(d, stbl, "stss") is { Type: not null } stss)
        {
            var sync = new bool[count];
            for (int e = 0, n = (int)U32(d, stss.Body + 4); e < n; e++)
                if (U32(d, stss.Body + 8 + 4 * e) is var number && number >= 1 && number <= count)
                    sync[number - 1] = true;
            track._sync = sync;
        }

        // stco/co64 give each chunk's position, stsc how many samples each chunk holds.
        var chunks = new List<long>();
        if (Find(d, stbl, "stco") is { Type: not null } stco)
            for (int e = 0, n = (int)U32(d, stco.Body + 4); e < n; e++) chunks.Add(U32(d, stco.Body + 8 + 4 * e));
        else
        {
            var co64 = Child(d, stbl, "co64");
            for (int e = 0, n = (int)U32(d, co64.Body + 4); e < n; e++) chunks.Add((long)U64(d, co64.Body + 8 + 8 * e));
        }
        var stsc = Child(d, stbl, "stsc");
        int runs = (int)U32(d, stsc.Body + 4);
        var offsets = new long[count];
        s = 0;
        for (int c = 0, run = 0; c < chunks.Count && s < count; c++)
        {
            // Runs are numbered from chunk 1; the next run starts at its own first chunk.
            while (run + 1 < runs && U32(d, stsc.Body + 8 + 12 * (run + 1)) <= c + 1) run++;
            uint perChunk = U32(d, stsc.Body + 12 + 12 * run);
            long pos = chunks[c];
            for (uint k = 0; k < perChunk && s < count; k++, s++)
            {
                offsets[s] = pos;
                pos += sizes[s];
            }
        }
        track.Offsets = offsets;

        track.DurationMs = track.Ms(duration > 0 ? duration : count > 0 ? times[^1] + durations[^1] : 0);
        return track;
    }

    /// <summary>Reads the body of the first top-level box of this type, skipping the others (mdat).</summary>
    private static byte[]? TopLevel(Stream file, string type)
    {
        Span<byte> head = stackalloc byte[16];
        while (file.Position + 8 <= file.Length)
        {
            long start = file.Position;
            file.ReadExactly(head[..8]);
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            int header = 8;
            if (size == 1)
            {
                file.ReadExactly(head[8..16]);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(head[8..]);
                header = 16;
            }
            else if (size == 0) size = file.Length - start;
            if (size < header || start + size > file.Length) throw new InvalidDataException("invalid MP4 box");
            if (Encoding.ASCII.GetString(head[4..8]) == type)
            {
                if (size - header > MaxMoovBytes) throw new InvalidDataException("moov too large");
                var body = new byte[size - header];
                file.ReadExactly(body);
                return body;
            }
            file.Position = start + size;
        }
        return null;
    }

    private readonly record struct Box(string Type, int Body, int End);

    private static IEnumerable<Box> Boxes(byte[] d, int from, int to)
    {
        for (int pos = from; pos + 8 <= to;)
        {
            long size = U32(d, pos);
            int header = 8;
            if (size == 1) { size = (long)U64(d, pos + 8); header = 16; }
            else if (size == 0) size = to - pos;
            if (size < header || pos + size > to) throw new InvalidDataException("invalid MP4 box");
            yield return new Box(Encoding.ASCII.GetString(d, pos + 4, 4), pos + header, (int)(pos + size));
            pos += (int)size;
        }
    }

    private static Box Find(byte[] d, Box parent, string type)
        => Boxes(d, parent.Body, parent.End).FirstOrDefault(b => b.Type == type);

    private static Box Child(byte[] d, Box parent, string type)
        => Find(d, parent, type) is { Type: not null } b ? b : throw new InvalidDataException("missing box " + type);

    private static uint U32(byte[] d, int at) => BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at, 4));
    private static ulong U64(byte[] d, int at) => BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(at, 8));
}
