using System.Buffers.Binary;
using System.Text;

namespace ZALNEVIK.Core.Library;

/// <summary>
/// Reads and writes an MP3's ID3v2 tag (versions 2.3 and 2.4): the text frames, the comment and
/// the cover. Writing keeps every other frame (lyrics, chapters, ...) as it was and keeps the tag's
/// version; a file without a tag gets a 2.3 one.
/// </summary>
public static class Id3TagFile
{
    private const int Padding = 1024;

    /// <summary>The files whose tags can be read and written: MP3s.</summary>
    public static bool CanEdit(string path) => Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase);

    public static Id3Tags Read(string path)
    {
        using var s = File.OpenRead(path);
        var tag = ReadTag(s);
        var tags = new Id3Tags();
        foreach (var f in tag.Frames)
        {
            if (f.Data is not { Length: > 0 } d) continue;
            if (f.Id == "TXXX")
            {
                int at = TextEnd(d, 1, d[0]);
                tags.Texts[Id3Tags.UserTextPrefix + Decode(d[0], d, 1, at)] = Decode(d[0], d, Skip(at, d[0]), d.Length);
            }
            else if (f.Id[0] == 'T')
            {
                // 2.4 stores the year as TDRC; it is shown under the 2.3 name the rest reads.
                tags.Texts[tag.Version == 4 && f.Id == "TDRC" ? "TYER" : f.Id] = Decode(d[0], d, 1, d.Length);
            }
            else if (f.Id == "COMM" && tags.Comment.Length == 0 && PlainComment(d) is { } text)
            {
                tags.Comment = text;
            }
            else if (f.Id == "APIC" && d.Length > 1 && tags.Cover is null)
            {
                int mimeEnd = Array.IndexOf(d, (byte)0, 1);
                if (mimeEnd < 0) continue;
                int descriptionEnd = TextEnd(d, mimeEnd + 2, d[0]);
                tags.LoadCover(new Id3Picture(Encoding.Latin1.GetString(d, 1, mimeEnd - 1),
                    d[Math.Min(d.Length, Skip(descriptionEnd, d[0]))..]));
            }
        }
        return tags;
    }

    /// <summary>
    /// Replaces the file's text frames with <see cref="Id3Tags.Texts"/>, its plain comment with
    /// <see cref="Id3Tags.Comment"/>, and its pictures with the cover when that was changed. The
    /// file is rewritten beside itself and then swapped in, so a failure leaves it whole.
    /// </summary>
    public static void Write(string path, Id3Tags tags)
    {
        byte[] tagBytes;
        long audioStart;
        using (var s = File.OpenRead(path))
        {
            var old = ReadTag(s);
            audioStart = old.End;
            int version = old.Version == 4 ? 4 : 3;
            var body = new MemoryStream();
            foreach (var (key, value) in tags.Texts)
                WriteFrame(body, version, FrameId(key, version), TextFrame(key, value, version));
            if (tags.Comment.Length > 0)
                WriteFrame(body, version, "COMM", [EncodingOf(version), .. "eng"u8, .. Encode("", version), .. Encode(tags.Comment, version, false)]);
            if (tags.CoverChanged && tags.Cover is { } cover)
                WriteFrame(body, version, "APIC", [0, .. Encoding.Latin1.GetBytes(cover.MimeType), 0, 3, 0, .. cover.Data]);
            foreach (var f in old.Frames)
            {
                // Kept as read: frames this class does not edit, and those it cannot decode.
                bool replaced = f.Data is { } d && (f.Id[0] == 'T'
                    || (f.Id == "COMM" && PlainComment(d) is not null)
                    || (f.Id == "APIC" && tags.CoverChanged));
                if (!replaced) body.Write(f.Raw);
            }
            body.Write(new byte[Padding]);
            tagBytes = [(byte)'I', (byte)'D', (byte)'3', (byte)version, 0, 0, .. SyncSafe((int)body.Length), .. body.ToArray()];

            var temp = path + ".tmp";
            try
            {
                using (var t = File.Create(temp))
                {
                    t.Write(tagBytes);
                    s.Position = audioStart;
                    s.CopyTo(t);
                }
                s.Close();
                File.Move(temp, path, overwrite: true);
            }
            catch
            {
                File.Delete(temp);
                throw;
            }
        }
    }

    private sealed record Frame(string Id, byte[] Raw, byte[]? Data);

    private sealed record Tag(int Version, long End, List<Frame> Frames);

    /// <summary>The tag at the file's start: its version, where the audio begins, and its
    /// frames, each with its raw bytes and its content (null when compressed or encrypted).</summary>
    private static Tag ReadTag(Stream s)
    {
        var header = new byte[10];
        if (s.Length < 10 || s.ReadAtLeast(header, 10, false) < 10 || header[0] != 'I' || header[1] != 'D' || header[2] != '3')
            return new Tag(3, 0, []);
        int version = header[3], flags = header[5];
        if (version is not (3 or 4)) throw new Id3TagException($"Versione ID3v2.{version} non supportata");
        int size = ReadSyncSafe(header, 6);
        if (10L + size > s.Length) throw new Id3TagException("Tag ID3 troncato");
        var body = new byte[size];
        s.ReadExactly(body);
        long end = 10L + size + ((flags & 0x10) != 0 ? 10 : 0);
        // In 2.3 the unsynchronisation covers the whole tag; in 2.4 each frame says so itself.
        if (version == 3 && (flags & 0x80) != 0) body = Resync(body);
        int at = 0;
        if ((flags & 0x40) != 0)
            at = version == 3 ? 4 + (int)BinaryPrimitives.ReadUInt32BigEndian(body) : ReadSyncSafe(body, 0);

        var frames = new List<Frame>();
        while (at + 10 <= body.Length && body[at] != 0)
        {
            string id = Encoding.ASCII.GetString(body, at, 4);
            int frameSize = version == 4 ? ReadSyncSafe(body, at + 4) : (int)BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(at + 4));
            if (frameSize < 0 || at + 10 + frameSize > body.Length) throw new Id3TagException($"Campo {id} oltre la fine del tag");
            int format = body[at + 9];
            var raw = body[at..(at + 10 + frameSize)];
            var data = body[(at + 10)..(at + 10 + frameSize)];
            if (version == 3 && (format & 0xC0) != 0) data = null;
            else if (version == 4)
            {
                // a group byte, then a data length, precede the content
                int skip = ((format & 0x40) != 0 ? 1 : 0) + ((format & 0x01) != 0 ? 4 : 0);
                if ((format & 0x0C) != 0 || skip > data.Length) data = null;
                else
                {
                    data = data[skip..];
                    if ((format & 0x02) != 0) data = Resync(data);
                }
            }
            else if ((format & 0x20) != 0) data = data.Length > 0 ? data[1..] : null;
            frames.Add(new Frame(id, raw, data));
            at += 10 + frameSize;
        }
        return new Tag(version, end, frames);
    }

    /// <summary>The frame id a text key is written under; only text frames can be written.</summary>
    private static string FrameId(string key, int version)
    {
        if (key.StartsWith(Id3Tags.UserTextPrefix, StringComparison.Ordinal)) return "TXXX";
        if (key.Length != 4 || key[0] != 'T' || key == "TXXX" || !key.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9'))
            throw new Id3TagException($"Nome di campo non valido: {key}");
        return version == 4 && key == "TYER" ? "TDRC" : key;
    }

    private static byte[] TextFrame(string key, string value, int version) =>
        key.StartsWith(Id3Tags.UserTextPrefix, StringComparison.Ordinal)
            ? [EncodingOf(version), .. Encode(key[Id3Tags.UserTextPrefix.Length..], version), .. Encode(value, version, false)]
            : [EncodingOf(version), .. Encode(value, version, false)];

    private static void WriteFrame(Stream body, int version, string id, byte[] data)
    {
        Span<byte> header = stackalloc byte[10];
        Encoding.ASCII.GetBytes(id, header);
        if (version == 4) SyncSafe(data.Length).CopyTo(header[4..]);
        else BinaryPrimitives.WriteInt32BigEndian(header[4..], data.Length);
        header[8] = header[9] = 0;
        body.Write(header);
        body.Write(data);
    }

    /// <summary>UTF-16 with BOM in 2.3, UTF-8 in 2.4.</summary>
    private static byte EncodingOf(int version) => version == 4 ? (byte)3 : (byte)1;

    private static byte[] Encode(string text, int version, bool terminate = true)
    {
        byte[] bytes = version == 4
            ? Encoding.UTF8.GetBytes(text)
            : [0xFF, 0xFE, .. Encoding.Unicode.GetBytes(text)];
        return !terminate ? bytes : version == 4 ? [.. bytes, 0] : [.. bytes, 0, 0];
    }

    private static string Decode(byte encoding, byte[] d, int from, int to)
    {
        if (from >= to) return "";
        var text = encoding switch
        {
            0 => Encoding.Latin1.GetString(d, from, to - from),
            // with a BOM, which picks the byte order; without one, little-endian is assumed
            1 => to - from >= 2 && d[from] == 0xFE && d[from + 1] == 0xFF
                ? Encoding.BigEndianUnicode.GetString(d, from + 2, (to - from - 2) & ~1)
                : Encoding.Unicode.GetString(d, from, (to - from) & ~1).TrimStart('\uFEFF'),
            2 => Encoding.BigEndianUnicode.GetString(d, from, (to - from) & ~1),
            3 => Encoding.UTF8.GetString(d, from, to - from),
            _ => throw new Id3TagException($"Codifica del testo sconosciuta: {encoding}"),
        };
        // 2.4 separates several values with a null; they are shown joined.
        return text.TrimEnd('\0').Replace('\0', '/');
    }

    /// <summary>The text of a COMM frame without a description (the plain comment); null for a
    /// described one, which is kept untouched.</summary>
    private static string? PlainComment(byte[] d)
    {
        if (d.Length < 4) return null;
        int at = TextEnd(d, 4, d[0]);
        return Decode(d[0], d, 4, at).Length == 0 ? Decode(d[0], d, Skip(at, d[0]), d.Length) : null;
    }

    /// <summary>Where the null-terminated text starting at <paramref name="from"/> ends (the
    /// terminator's index, or the data's end).</summary>
    private static int TextEnd(byte[] d, int from, byte encoding)
    {
        if (encoding is 0 or 3)
        {
            int i = Array.IndexOf(d, (byte)0, Math.Min(from, d.Length));
            return i < 0 ? d.Length : i;
        }
        for (int i = from; i + 1 < d.Length; i += 2)
            if (d[i] == 0 && d[i + 1] == 0) return i;
        return d.Length;
    }

    private static int Skip(int terminator, byte encoding) => terminator + (encoding is 0 or 3 ? 1 : 2);

    /// <summary>Undoes unsynchronisation: every 0xFF 0x00 pair loses its 0x00.</summary>
    private static byte[] Resync(byte[] data)
    {
        var result = new List<byte>(data.Length);
        for (int i = 0; i < data.Length; i++)
        {
            result.Add(data[i]);
            if (data[i] == 0xFF && i + 1 < data.Length && data[i + 1] == 0) i++;
        }
        return [.. result];
    }

    private static int ReadSyncSafe(ReadOnlySpan<byte> b, int at) =>
        (b[at] & 0x7F) << 21 | (b[at + 1] & 0x7F) << 14 | (b[at + 2] & 0x7F) << 7 | (b[at + 3] & 0x7F);

    private static byte[] SyncSafe(int n) => [(byte)((n >> 21) & 0x7F), (byte)((n >> 14) & 0x7F), (byte)((n >> 7) & 0x7F), (byte)(n & 0x7F)];
}
