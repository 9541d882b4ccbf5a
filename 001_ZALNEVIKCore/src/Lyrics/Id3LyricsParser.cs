using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZALNEVIK.Core.Lyrics;

/// <summary>
/// The lyrics an MP3 carries: SYLT (timed) and USLT (LRC or plain text) frames in the ID3v2 tag at
/// its head, a Lyrics3v2 block before the ID3v1 tag at its tail; with the title and artist the tags
/// name. Also the LRC reader and the line splitting every lyrics reader shares.
/// </summary>
public static partial class Id3LyricsParser
{
    /// <summary>
    /// Bytes read past the ID3v2 tag: the content key hashes 32 KB from the first MP3 frame (which
    /// may lie a little after the tag), or the first 64 KB of other files.
    /// </summary>
    public const int HeadAudioBytes = 64 * 1024;

    /// <summary>Lyrics without line breaks are broken at a word once a line gets this long.</summary>
    public const int MaxLineChars = 40;

    /// <summary>An MPEG-1 Layer III frame in ms, for SYLT frames timed in MPEG frames.</summary>
    private const double MpegFrameMs = 1152 * 1000.0 / 44100;

    public static (byte[] Head, byte[] Tail) ReadHeadAndTail(string path)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return ReadHeadAndTail(s);
    }

    /// <summary>
    /// The head holds the whole ID3v2 tag and <see cref="HeadAudioBytes"/> after it; the tail holds
    /// the ID3v1 tag and the Lyrics3v2 block before it. Both are clamped to the stream's length and
    /// may overlap in a short file.
    /// </summary>
    public static (byte[] Head, byte[] Tail) ReadHeadAndTail(Stream s)
    {
        long length = s.Length;
        var first = Read(s, 0, (int)Math.Min(10, length));
        long tag = first.Length == 10 && Match(first, 0, "ID3")
            ? 10 + SyncSafe(first, 6) + ((first[5] & 0x10) != 0 ? 10 : 0)
            : 0;
        var head = Read(s, 0, (int)Math.Min(length, tag + HeadAudioBytes));
        // ID3v1 and the Lyrics3v2 size and end marker are read first; they tell how much more
        // the tail needs.
        int probe = (int)Math.Min(length, 128 + 15);
        var end = Read(s, length - probe, probe);
        long tailLength = Math.Min(length, Math.Max(probe, TailTagLength(end)));
        return (head, tailLength == probe ? end : Read(s, length - tailLength, (int)tailLength));
    }

    private static byte[] Read(Stream s, long offset, int count)
    {
        var b = new byte[count];
        s.Position = offset;
        int read = s.ReadAtLeast(b, count, throwOnEndOfStream: false);
        return read == count ? b : b[..read];
    }

    /// <summary>Bytes of ID3v1 and Lyrics3v2 at the end of <paramref name="t"/>, as far as its end shows them.</summary>
    private static long TailTagLength(byte[] t)
    {
        int end = t.Length;
        long cut = 0;
        if (end >= 128 && Match(t, end - 128, "TAG")) { end -= 128; cut = 128; }
        if (Lyrics3Size(t, end) is { } size) cut += size + 15;
        return cut;
    }

    /// <summary>The size field before "LYRICS200" ending at <paramref name="end"/>: the block from "LYRICSBEGIN" on, less those 15 bytes.</summary>
    private static int? Lyrics3Size(byte[] t, int end) =>
        end >= 15 && Match(t, end - 9, "LYRICS200")
        && int.TryParse(Encoding.ASCII.GetString(t, end - 15, 6), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
            ? n
            : null;

    /// <summary>
    /// Reads the tags in a file's head and tail. The first lyrics found win, in this order: SYLT,
    /// USLT holding LRC, Lyrics3v2, plain USLT. Untimed text is spread evenly over
    /// <paramref name="timelineMs"/>.
    /// </summary>
    public static ParsedLyricsResult ProbeBuffers(byte[] head, byte[] tail, int timelineMs)
    {
        var tag = ReadId3v2(head);
        var (l3Title, l3Artist, l3Lyrics) = ReadLyrics3(tail);
        var (v1Title, v1Artist) = ReadId3v1(tail);
        var title = tag.Title ?? l3Title ?? v1Title;
        var artist = tag.Artist ?? l3Artist ?? v1Artist;
        var chords = tag.Chords.Count > 0 ? tag.Chords : null;

        if (tag.Sylt.Count > 0)
            return new(title, artist, SegmentIntoLines(tag.Sylt.OrderBy(i => i.Timestamp).ToList()), LyricsSource.Sylt, chords);
        var uslt = tag.Uslt is { } u ? ParseLrc(u, timelineMs) : null;
        if (uslt is { Timed: true })
            return new(title ?? uslt.Title, artist ?? uslt.Artist, uslt.Items, LyricsSource.UsltLrc, chords);
        if (l3Lyrics is { } lyr && ParseLrc(lyr, timelineMs) is { Items.Count: > 0 } l3)
            return new(title, artist, l3.Items, LyricsSource.Lyrics3, chords);
        if (uslt is { Items.Count: > 0 })
            return new(title, artist, uslt.Items, LyricsSource.UsltPlain, chords);
        return new(title, artist, null, LyricsSource.None, chords);
    }

    /// <summary>
    /// Turns the break marks readers leave in the text into <see cref="SyltLyricItem.IsLineBreak"/>:
    /// a leading '/', '\', CR or LF breaks before the item, a trailing CR or LF after it; items left
    /// empty carry their break on. A line still longer than <see cref="MaxLineChars"/> breaks at the
    /// next word.
    /// </summary>
    public static List<SyltLyricItem> SegmentIntoLines(List<SyltLyricItem> items)
    {
        var result = new List<SyltLyricItem>(items.Count);
        var pending = false;
        var chars = 0;
        foreach (var item in items)
        {
            var text = item.Text.TrimStart('/', '\\', '\r', '\n');
            var breakBefore = text.Length < item.Text.Length;
            var trimmed = text.TrimEnd('\r', '\n');
            var breakAfter = item.IsLineBreak || trimmed.Length < text.Length;
            if (trimmed.Length == 0)
            {
                pending |= breakBefore || breakAfter;
                continue;
            }
            if (result.Count > 0)
            {
                var prev = result[^1];
                var wordGap = prev.Text.EndsWith(' ') || trimmed.StartsWith(' ');
                if (!prev.IsLineBreak && (pending || breakBefore || (wordGap && chars + trimmed.Length > MaxLineChars)))
                    result[^1] = prev with { IsLineBreak = true };
                if (result[^1].IsLineBreak) chars = 0;
            }
            pending = false;
            result.Add(item with { Text = trimmed, IsLineBreak = breakAfter });
            chars += trimmed.Length;
        }
        return result;
    }

    // ---------------- ID3v2 ----------------

    private sealed class Id3Content
    {
        public string? Title, Artist, Uslt;
        public readonly List<SyltLyricItem> Sylt = [];
        public readonly List<(long Tick, string Name)> Chords = [];
    }

    /// <summary>Title, artist, the first USLT text and SYLT lyrics and chords of an ID3v2.2-2.4 tag. A malformed frame ends the reading.</summary>
    private static Id3Content ReadId3v2(byte[] b)
    {
        var c = new Id3Content();
        if (b.Length < 10 || !Match(b, 0, "ID3")) return c;
        int version = b[3], flags = b[5];
        // v2.2's 0x40 flag is whole-tag compression, which nobody defined.
        if (version is < 2 or > 4 || version == 2 && (flags & 0x40) != 0) return c;
        var body = b[10..(int)Math.Min(b.Length, 10L + SyncSafe(b, 6))];
        if ((flags & 0x80) != 0 && version < 4) body = Unsync(body);
        var pos = 0;
        if ((flags & 0x40) != 0 && body.Length >= 4)
            // v2.3 counts the extended header without its 4-byte size, v2.4 with it.
            pos = version == 3 ? 4 + BigEndian(body, 0) : SyncSafe(body, 0);
        int idLength = version == 2 ? 3 : 4, header = version == 2 ? 6 : 10;
        while (pos >= 0 && pos + header <= body.Length && body[pos] != 0)
        {
            var id = Encoding.ASCII.GetString(body, pos, idLength);
            int size = version switch
            {
                2 => body[pos + 3] << 16 | body[pos + 4] << 8 | body[pos + 5],
                3 => BigEndian(body, pos + 4),
                _ => SyncSafe(body, pos + 4),
            };
            int format = version == 2 ? 0 : body[pos + 9], start = pos + header;
            if (size < 0 || size > body.Length - start) break;
            var data = body[start..(start + size)];
            pos = start + size;
            if (version == 3)
            {
                // 0x80 compressed, 0x40 encrypted: skipped; 0x20 adds a group byte.
                if ((format & 0xC0) != 0) continue;
                if ((format & 0x20) != 0) data = data.Length > 0 ? data[1..] : data;
            }
            else if (version == 4)
            {
                // 0x08 compressed, 0x04 encrypted: skipped; 0x40 adds a group byte, 0x01 a
                // 4-byte data length; 0x02 unsynchronises the frame.
                if ((format & 0x0C) != 0) continue;
                int skip = ((format & 0x40) != 0 ? 1 : 0) + ((format & 0x01) != 0 ? 4 : 0);
                if (skip > data.Length) continue;
                data = data[skip..];
                if ((format & 0x02) != 0) data = Unsync(data);
            }
            switch (id)
            {
                case "TIT2" or "TT2": c.Title ??= TextFrame(data); break;
                case "TPE1" or "TP1": c.Artist ??= TextFrame(data); break;
                case "USLT" or "ULT": c.Uslt ??= UsltFrame(data); break;
                case "SYLT" or "SLT": SyltFrame(data, c); break;
            }
        }
        return c;
    }

    private static string? TextFrame(byte[] d)
    {
        if (d.Length < 2) return null;
        var text = Decode(d[0], d, 1, Terminator(d, 1, d[0]) - 1).Trim();
        return text.Length > 0 ? text : null;
    }

    /// <summary>USLT: encoding, language, a terminated descriptor, then the text.</summary>
    private static string? UsltFrame(byte[] d)
    {
        if (d.Length < 5) return null;
        int enc = d[0], text = Next(d, Terminator(d, 4, enc), enc);
        return text < d.Length ? Decode(enc, d, text, d.Length - text) : null;
    }

    /// <summary>
    /// SYLT: encoding, language, time format (1 MPEG frames, 2 ms), content type (5 chords, 0-2
    /// lyrics), a terminated descriptor, then pairs of terminated text and 4-byte time.
    /// Only the first lyrics frame is kept.
    /// </summary>
    private static void SyltFrame(byte[] d, Id3Content c)
    {
        if (d.Length < 7) return;
        int enc = d[0], format = d[4], type = d[5];
        bool chords = type == 5;
        if (!chords && (type > 2 || c.Sylt.Count > 0)) return;
        var lyrics = new List<SyltLyricItem>();
        var pos = Next(d, Terminator(d, 6, enc), enc);
        while (pos < d.Length)
        {
            int end = Terminator(d, pos, enc), time = Next(d, end, enc);
            if (time + 4 > d.Length) break;
            var text = Decode(enc, d, pos, end - pos);
            long ms = (uint)BigEndian(d, time);
            if (format == 1) ms = (long)Math.Round(ms * MpegFrameMs);
            pos = time + 4;
            if (chords) { if (text.Trim() is { Length: > 0 } name) c.Chords.Add((ms, name)); }
            else lyrics.Add(new SyltLyricItem($"sylt-{lyrics.Count}", ms, text, false, 500, 0));
        }
        c.Sylt.AddRange(lyrics);
    }

    /// <summary>Where the string starting at <paramref name="from"/> ends: a 0 byte, or two for UTF-16; the end of the data without one.</summary>
    private static int Terminator(byte[] d, int from, int enc)
    {
        if (enc is 1 or 2)
        {
            for (var i = from; i + 1 < d.Length; i += 2)
                if (d[i] == 0 && d[i + 1] == 0) return i;
            return d.Length;
        }
        var at = Array.IndexOf(d, (byte)0, Math.Min(from, d.Length));
        return at < 0 ? d.Length : at;
    }

    private static int Next(byte[] d, int terminator, int enc) =>
        Math.Min(d.Length, terminator + (enc is 1 or 2 ? 2 : 1));

    /// <summary>ID3 text: 0 Latin-1, 1 UTF-16 with a byte order mark, 2 UTF-16BE, 3 UTF-8.</summary>
    private static string Decode(int enc, byte[] d, int offset, int count)
    {
        if (count <= 0) return "";
        switch (enc)
        {
            case 1 or 2:
                var big = enc == 2;
                if (count >= 2 && d[offset] == 0xFE && d[offset + 1] == 0xFF) { big = true; offset += 2; count -= 2; }
                else if (count >= 2 && d[offset] == 0xFF && d[offset + 1] == 0xFE) { big = false; offset += 2; count -= 2; }
                return (big ? Encoding.BigEndianUnicode : Encoding.Unicode).GetString(d, offset, count & ~1);
            case 3:
                return Encoding.UTF8.GetString(d, offset, count);
            default:
                return TextDecoding.DecodeLatin1(d, offset, count);
        }
    }

    /// <summary>Undoes unsynchronisation: the 0x00 stuffed after each 0xFF goes.</summary>
    private static byte[] Unsync(byte[] b)
    {
        var o = new List<byte>(b.Length);
        for (var i = 0; i < b.Length; i++)
        {
            o.Add(b[i]);
            if (b[i] == 0xFF && i + 1 < b.Length && b[i + 1] == 0) i++;
        }
        return o.ToArray();
    }

    // ---------------- Tail tags ----------------

    /// <summary>The LYR, ETT (title) and EAR (artist) fields of a Lyrics3v2 block before the ID3v1 tag or at the very end.</summary>
    private static (string? Title, string? Artist, string? Lyrics) ReadLyrics3(byte[] t)
    {
        int end = t.Length;
        if (end >= 128 && Match(t, end - 128, "TAG")) end -= 128;
        if (Lyrics3Size(t, end) is not { } size) return default;
        int pos = end - 15 - size, stop = end - 15;
        if (pos < 0 || !Match(t, pos, "LYRICSBEGIN")) return default;
        string? title = null, artist = null, lyrics = null;
        // Each field: a 3-letter id, a 5-digit size and the value.
        for (pos += 11; pos + 8 <= stop; )
        {
            var id = Encoding.ASCII.GetString(t, pos, 3);
            if (!int.TryParse(Encoding.ASCII.GetString(t, pos + 3, 5), NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                || n > stop - pos - 8) break;
            var value = TextDecoding.DecodeLatin1(t, pos + 8, n).Trim();
            if (value.Length > 0)
                switch (id)
                {
                    case "LYR": lyrics = value; break;
                    case "ETT": title = value; break;
                    case "EAR": artist = value; break;
                }
            pos += 8 + n;
        }
        return (title, artist, lyrics);
    }

    private static (string? Title, string? Artist) ReadId3v1(byte[] t)
    {
        int at = t.Length - 128;
        if (at < 0 || !Match(t, at, "TAG")) return default;
        string? Field(int offset) =>
            TextDecoding.DecodeLatin1(t, at + offset, 30).TrimEnd('\0', ' ') is { Length: > 0 } s ? s.Trim() : null;
        return (Field(3), Field(33));
    }

    // ---------------- LRC ----------------

    /// <summary>LRC text read into items: <paramref name="Timed"/> when it had time tags.</summary>
    internal sealed record LrcText(IReadOnlyList<SyltLyricItem> Items, bool Timed, string? Title, string? Artist);

    [GeneratedRegex(@"\G\s*\[(\d+):(\d{1,2})(?:[.:](\d{1,3}))?\]")]
    private static partial Regex LineTime();

    [GeneratedRegex(@"<(\d+):(\d{1,2})(?:[.:](\d{1,3}))?>")]
    private static partial Regex WordTime();

    [GeneratedRegex(@"^\s*\[(ti|ar|offset):([^\]]*)\]\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex IdTag();

    /// <summary>
    /// LRC: one or more [mm:ss.xx] tags before each line, &lt;mm:ss.xx&gt; word times inside it,
    /// [ti:], [ar:] and [offset:] (ms, a positive one shows the lyrics sooner). A blank timed line
    /// ends the one before. Text without time tags is spread over <paramref name="timelineMs"/>.
    /// </summary>
    internal static LrcText ParseLrc(string text, long timelineMs)
    {
        var timed = new List<(long Ms, string Text)>();
        var plain = new List<string>();
        string? title = null, artist = null;
        long offset = 0;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (IdTag().Match(line) is { Success: true } tag)
            {
                var value = tag.Groups[2].Value.Trim();
                switch (tag.Groups[1].Value.ToLowerInvariant())
                {
                    case "ti": title = value.Length > 0 ? value : title; break;
                    case "ar": artist = value.Length > 0 ? value : artist; break;
                    default: long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out offset); break;
                }
                continue;
            }
            var times = new List<long>();
            var at = 0;
            for (var m = LineTime().Match(line, 0); m.Success; m = LineTime().Match(line, at))
            {
                times.Add(Ms(m));
                at = m.Index + m.Length;
            }
            foreach (var t in times) timed.Add((t, line[at..]));
            // Other bracket tags ([al:], [by:] ...) are neither lyrics nor times.
            if (times.Count == 0 && line.Trim() is { Length: > 0 } p && !p.StartsWith('[')) plain.Add(p);
        }
        if (timed.Count == 0) return new(Spread(plain, timelineMs), false, title, artist);

        var items = new List<SyltLyricItem>();
        foreach (var (ms, line) in timed.OrderBy(l => l.Ms))
        {
            var start = Math.Max(0, ms - offset);
            if (string.IsNullOrWhiteSpace(WordTime().Replace(line, "")))
            {
                // Only a line already showing is ended; blank lines before the first lyric are dropped.
                if (items.Count > 0 && items[^1].Text.Length > 0)
                    items.Add(new SyltLyricItem($"lrc-{items.Count}", start, "", true, 500, 0));
                continue;
            }
            var first = items.Count;
            var last = 0;
            var time = start;
            foreach (Match w in WordTime().Matches(line))
            {
                if (w.Index > last) items.Add(new SyltLyricItem($"lrc-{items.Count}", time, line[last..w.Index], false, 500, 0));
                time = Math.Max(0, Ms(w) - offset);
                last = w.Index + w.Length;
            }
            if (last < line.Length && line[last..].Trim().Length > 0)
                items.Add(new SyltLyricItem($"lrc-{items.Count}", time, line[last..], false, 500, 0));
            else if (last < line.Length && items.Count > first)
                items[^1] = items[^1] with { Text = items[^1].Text + line[last..] };
            if (items.Count > first) items[^1] = items[^1] with { IsLineBreak = true };
        }
        return new(items, true, title, artist);
    }

    /// <summary>Untimed lines, one item each, spread evenly from 0 over the timeline.</summary>
    internal static List<SyltLyricItem> Spread(IReadOnlyList<string> lines, long timelineMs) =>
        lines.Select((l, i) => new SyltLyricItem($"text-{i}", timelineMs * i / lines.Count, l, true, 500, 0)).ToList();

    private static long Ms(Match m)
    {
        var fraction = m.Groups[3].Value;
        // ".5" is half a second, ".05" and ".050" are 50 ms.
        long ms = fraction.Length == 0 ? 0 : long.Parse(fraction.PadRight(3, '0'), CultureInfo.InvariantCulture);
        return (long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 60
                + long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)) * 1000 + ms;
    }

    // ---------------- Bytes ----------------

    private static bool Match(byte[] b, int at, string ascii)
    {
        if (at < 0 || at + ascii.Length > b.Length) return false;
        for (var i = 0; i < ascii.Length; i++) if (b[at + i] != ascii[i]) return false;
        return true;
    }

    /// <summary>7 bits per byte, big-endian.</summary>
    private static int SyncSafe(byte[] b, int at) =>
        (b[at] & 0x7F) << 21 | (b[at + 1] & 0x7F) << 14 | (b[at + 2] & 0x7F) << 7 | (b[at + 3] & 0x7F);

    private static int BigEndian(byte[] b, int at) =>
        b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
}
