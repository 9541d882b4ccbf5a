/*
 * Pulls karaoke lyrics, title and artist out of a parsed MIDI file's text and lyric meta-events.
 * Extract sorts those events into "@T" tags, the first XFln: field and per-(track, type) lists. It
 * then picks one list and decodes every byte string with a single decoder that Decoder picks from
 * the lyric and tag bytes together. The decoded syllables become timed SyltLyricItem entries,
 * which Id3LyricsParser.SegmentIntoLines groups.
 */
using System.Text;
using ZALNEVIK.Core.Lyrics;

namespace ZALNEVIK.Core.Midi;


public static class MidiLyrics
{

public sealed record Result(string? Title, string? Artist, IReadOnlyList<SyltLyricItem> Items);

/// <summary>
/// Finds the lyrics in a karaoke MIDI file: the text or lyric meta-event track
/// with the most distinct tick positions, lyric events winning ties. Text that
/// starts with "@T" gives the title, then the artist; without it the
/// <c>XFln:</c> field supplies the title. '<' counts as '/', a line break, and a
/// syllable that holds nothing but breaks carries its break to the next one.
/// </summary>
public static Result? Extract(MidiFile file, int? codePage = null)
{
    var byTrack = new Dictionary<(int Track, byte Type), List<MidiEvent>>();
    var titleTags = new List<byte[]>();
    byte[]? xfLn = null;
    foreach (var e in file.Events)
    {
        if (!e.IsMeta || e.MetaType != 0x01 && e.MetaType != 0x05) continue;
        var b = e.Bytes;
        if (b == null || b.Length == 0) continue;
        if (b[0] == '@')
        {
            // Text starting with '@' is never treated as a lyric; it is kept only when 'T' and at
            // least one more byte follow.
            if (b.Length > 2 && b[1] == 'T') titleTags.Add(b[2..]);
        }
        else if (StartsWith(b, "XF"u8))
        {
            // XfField(b, 2) skips two colons, so only the bytes after the second colon are kept,
            // and only from the first XFln event.
            if (StartsWith(b, "XFln:"u8) && xfLn == null) xfLn = XfField(b, 2);
        }
        else
        {
            if (!byTrack.TryGetValue((e.Track, e.MetaType), out var list)) byTrack[(e.Track, e.MetaType)] = list = [];
            list.Add(e);
        }
    }

    // A list needs events at two or more distinct ticks to qualify. If none qualifies,
    // FirstOrDefault gives a default tuple whose null Value becomes an empty list.
    var lyrics = byTrack
        .Select(g => (g.Key, Value: g.Value, Slots: g.Value.Select(e => e.Tick).Distinct().Count()))
        .Where(g => g.Slots >= 2)
        .OrderByDescending(g => g.Slots).ThenByDescending(g => g.Key.Type)
        .FirstOrDefault().Value ?? [];

    var decode = Decoder(codePage, lyrics.Select(e => e.Bytes!).Concat(titleTags));
    var title = titleTags.Count > 0 ? Clean(decode(titleTags[0])) : xfLn == null ? (string?)null : Clean(decode(xfLn));
    var artist = titleTags.Count > 1 ? Clean(decode(titleTags[1])) : null;

    var items = new List<SyltLyricItem>(lyrics.Count);
    var nl = "";
    foreach (var e in lyrics)
    {
        var s = decode(e.Bytes!).Replace('<', '/').Replace("^", "").Replace("\0", "");
        // A syllable that is only whitespace and slashes is dropped. If it held a break, nl puts
        // "/" in front of the next kept syllable.
        if (s.Trim().Trim('/', '\\').Length == 0)
        {
            if (s.IndexOfAny(['/', '\\', '\r', '\n']) >= 0) nl = "/";
            continue;
        }
        // Ids count kept items, so dropped syllables leave no gaps.
        items.Add(new SyltLyricItem($"midi-{items.Count}", (long)Math.Round(e.Ms), nl + s, false, 500, 0));
        nl = "";
    }

    return new(title, artist, Id3LyricsParser.SegmentIntoLines(items));
}

private static Func<byte[], string> Decoder(int? codePage, IEnumerable<byte[]> all)
{
    if (codePage is int cp)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var enc = Encoding.GetEncoding(cp);
        return b => enc.GetString(b);
    }
    // Without a code page, any invalid UTF-8 in a non-ASCII string switches all text to Latin-1.
    // All-ASCII input also uses Latin-1, and valid non-ASCII input uses UTF-8.
    var utf8 = new UTF8Encoding(false, true);
    var nonAscii = false;
    try
    {
        foreach (var b in all)
            if (b.AsSpan().IndexOfAnyInRange<byte>(0x80, 0xff) >= 0) { nonAscii = true; utf8.GetString(b); }
    }
    catch (DecoderFallbackException) { return b => TextDecoding.DecodeLatin1(b, 0, b.Length); }
    return nonAscii ? (Func<byte[], string>)(b => Encoding.UTF8.GetString(b)) : b => TextDecoding.DecodeLatin1(b, 0, b.Length);
}

/// <summary>
/// Text that is empty after trimming, or wrapped in '&lt;' and '&gt;', gives null.
/// </summary>
private static string? Clean(string s)
    => (s = s.Trim()).Length == 0 || s.StartsWith('<') && s.EndsWith('>') ? null : s;

private static bool StartsWith(byte[] b, ReadOnlySpan<byte> prefix) => b.AsSpan().StartsWith(prefix);

private static byte[]? XfField(byte[] b, int index)
{
    var offset = 0;
    for (var i = 0; i < index; i++)
    {
        var colon = b.AsSpan(offset).IndexOf((byte)':');
        if (colon < 0) return null;
        offset += colon + 1;
    }
    var end = b.AsSpan(offset).IndexOf((byte)':');
    // The field runs to the next colon, or to the end when none follows.
    return b[offset..(end < 0 ? b.Length : offset + end)];
}
}
