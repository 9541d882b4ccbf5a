/*
 * Builds MP3 files byte by byte, with ID3v2 text, SYLT and USLT frames, Lyrics3 blocks, ID3v1
 * trailers and silent audio frames, plus LRC files beside them. Each one goes through LyricsLoader
 * or Id3LyricsParser, and the timed items that come out are grouped into stage lines by
 * StageLayout. The tests cover source priority, encoding detection, recovery from broken tags,
 * line breaking, timing helpers for the stage, chord placement, and colour and frame handling.
 * Load passes the song path and an optional LRC path together with an assumed duration, which the
 * untimed-lyrics and overlong-lyrics cases rely on.
 */
using System.Text;
using Xunit;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Tests.Core;

public sealed class LyricsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lyrics-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // ---- MP3 bytes made here ----

    private static byte[] SyncSafe(int n) => [(byte)(n >> 21 & 0x7F), (byte)(n >> 14 & 0x7F), (byte)(n >> 7 & 0x7F), (byte)(n & 0x7F)];

    /// <summary>
    /// Latin-1 maps each character to exactly one byte.
    /// </summary>
    private static byte[] Ascii(string s) => Encoding.Latin1.GetBytes(s);

    /// <summary>
    /// ID3v2.4 frame sizes are syncsafe, while v2.3 sizes are plain big-endian; two flag bytes
    /// follow.
    /// </summary>
    private static byte[] Frame(string id, byte[] data, int version = 4) =>
        [.. Ascii(id), .. version == 4 ? SyncSafe(data.Length) : [(byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length], 0, 0, .. data];

    private static byte[] Tag(int version, params byte[][] frames)
    {
        var body = frames.SelectMany(f => f).ToArray();
        return [.. Ascii("ID3"), (byte)version, 0, 0, .. SyncSafe(body.Length), .. body];
    }

    /// <summary>
    /// Encoding byte 3 is UTF-8 in ID3v2.4.
    /// </summary>
    private static byte[] Text(string id, string s) => Frame(id, [3, .. Encoding.UTF8.GetBytes(s)]);

    /// <summary>
    /// Encoding UTF-8, language "eng", timestamp format 2 (milliseconds), content type 1 (lyrics)
    /// and an empty descriptor, then each text null-terminated with a four-byte big-endian time.
    /// </summary>
    private static byte[] Sylt(params (string Text, int Ms)[] entries) =>
        Frame("SYLT", [3, .. Ascii("eng"), 2, 1, 0,
            .. entries.SelectMany(e => (byte[])[.. Encoding.UTF8.GetBytes(e.Text), 0, (byte)(e.Ms >> 24), (byte)(e.Ms >> 16), (byte)(e.Ms >> 8), (byte)e.Ms])]);

    /// <summary>MPEG-1 Layer III frames at 128 kbps, 44.1 kHz: 417 bytes each.</summary>
    private static byte[] Audio(int frames) =>
        Enumerable.Range(0, frames).SelectMany(_ => (byte[])[0xFF, 0xFB, 0x90, 0x00, .. new byte[413]]).ToArray();

    private static byte[] Lyrics3(string lyrics, string title, string artist)
    {
        // Each field is its id, a five-digit length, then the value; Field("IND", "10") gives
        // "IND0000210".
        string Field(string id, string v) => id + v.Length.ToString("D5") + v;
        var block = "LYRICSBEGIN" + Field("IND", "10") + Field("LYR", lyrics) + Field("ETT", title) + Field("EAR", artist);
        // The block is followed by its six-digit length and the "LYRICS200" marker.
        return Ascii(block + block.Length.ToString("D6") + "LYRICS200");
    }

    /// <summary>
    /// "TAG", a 30-byte title and 95 zero bytes, 128 bytes in all.
    /// </summary>
    private static byte[] Id3v1(string title) => [.. Ascii("TAG"), .. Ascii(title.PadRight(30, '\0')), .. new byte[95]];

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// With no LRC the path is null; the default duration is 180000 ms.
    /// </summary>
    private static ParsedLyricsResult Load(string path, string? lrc = null, long durationMs = 180000) =>
        LyricsLoader.Load(new SongListItem { Path = path, LrcPath = lrc! }, durationMs, null);

    // ---- Jobs ----

    [Theory]
    [InlineData("sylt", LyricsSource.Sylt, 1000, 3000)]
    [InlineData("uslt", LyricsSource.UsltLrc, 1000, 3000)]
    [InlineData("lyrics3", LyricsSource.Lyrics3, 1000, 3000)]
    [InlineData("plain", LyricsSource.UsltPlain, 0, 90000)]
    public void Load_reads_the_lyrics_an_mp3_carries(string form, LyricsSource source, long first, long second)
    {
        // Encoding 1 (UTF-16 with BOM), "eng", a descriptor holding only a BOM and a two-byte
        // terminator, then BOM-prefixed UTF-16 text.
        byte[] Uslt(string text) =>
            Frame("USLT", [1, .. Ascii("eng"), 0xFF, 0xFE, 0, 0, .. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(text)], 3);
        byte[] names = [.. Frame("TIT2", [0, .. Ascii("Song")], 3), .. Frame("TPE1", [0, .. Ascii("Singer")], 3)];
        byte[] file = form switch
        {
            "sylt" => [.. Tag(4, Text("TIT2", "Song"), Text("TPE1", "Singer"),
                Sylt(("Hello ", 1000), ("world", 1500), ("\nSecond ", 3000), ("line", 3500))), .. Audio(20)],
            "uslt" => [.. Tag(3, names, Uslt("[00:01.00]Hello world\r\n[00:03.00]Second line")), .. Audio(20)],
            "plain" => [.. Tag(3, names, Uslt("Hello world\r\n\r\nSecond line\r\n")), .. Audio(20)],
            _ => [.. Audio(20), .. Lyrics3("[00:01]Hello world\r\n[00:03]Second line", "Song", "Singer"), .. Id3v1("Old")],
        };

        var result = Load(Write("song.mp3", file));

        Assert.Equal((source, "Song", "Singer"), (result.Source, result.Title, result.Artist));
        var lines = StageLayout.GroupIntoLines(result.Items);
        // Untimed plain lyrics are expected at 0 and 90000 ms, half of the 180000 ms duration.
        Assert.Equal([("Hello world", first), ("Second line", second)], lines.Select(l => (l.Text, l.StartTime)));
    }

    [Fact]
    public void Load_reads_the_lrc_beside_a_song_and_the_stage_follows_its_lines()
    {
        var song = Write("song.mp3", Audio(10));
        var lrc = Write("song.lrc", Encoding.UTF8.GetBytes(
            "[ti:Titolo]\n[ar:Artista]\n[offset:500]\n[00:10.00][00:40.00]Ritornello\n" +
            "[00:20.00]<00:20.00>Pri<00:20.50>ma <00:21.00>riga\n[00:25.00]\n"));

        var result = Load(song, lrc);
        var lines = StageLayout.GroupIntoLines(result.Items);

        Assert.Equal((LyricsSource.LrcFile, "Titolo", "Artista"), (result.Source, result.Title, result.Artist));
        // offset:500 moves every time 500 ms earlier. A line with two timestamps appears twice,
        // and the empty line at 25 s still forms its own line.
        Assert.Equal([("Ritornello", 9500L), ("Prima riga", 19500L), ("", 24500L), ("Ritornello", 39500L)],
            lines.Select(l => (l.Text, l.StartTime)));
        // Word times inside the line, 20.00, 20.50 and 21.00, are shifted by the same 500 ms.
        Assert.Equal([19500L, 20000, 20500], lines[1].Items.Select(i => i.Timestamp));
        // At 5000 ms nothing has started yet (-1), and at 30000 ms the empty line is still the
        // active one.
        Assert.Equal([-1, 1, 2, 3], new long[] { 5000, 19500, 30000, 50000 }.Select(ms => StageLayout.FindActiveLineIndex(lines, ms)));
    }

    [Fact]
    public void Chords_are_placed_over_the_grouped_lines()
    {
        var items = new List<SyltLyricItem>
        {
            new("a", 1000, "Hello ", false, 500, 0), new("b", 1600, "world", true, 500, 0),
            new("c", 5000, "Second ", false, 500, 0), new("d", 5600, "line", true, 500, 0),
        };
        var lines = StageLayout.GroupIntoLines(items);
        // C from 0 to 1500 ms, then the chord seven semitones up from 1500 to 6000 ms.
        ChordEvent[] chords = [new(0, 1500, new Chord(0, default)), new(1500, 6000, new Chord(7, default))];

        var placed = ChordLayout.Place(lines, chords);

        // Values pair a character offset with an index into chords: "world" starts at 1600 ms,
        // after the change at 1500 ms, at offset 6. The second line opens still under the second
        // chord.
        Assert.Equal([new PlacedChord(0, 0), new PlacedChord(6, 1)], placed[0]);
        Assert.Equal([new PlacedChord(0, 1)], placed[1]);
    }

    // ---- Rules and error paths ----

    [Theory]
    [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0x70, 0xC3, 0xA8 }, "pè")]
    [InlineData(new byte[] { 0xFF, 0xFE, 0x70, 0x00, 0xE8, 0x00 }, "pè")]
    [InlineData(new byte[] { 0xFE, 0xFF, 0x00, 0x70, 0x00, 0xE8 }, "pè")]
    [InlineData(new byte[] { 0x70, 0xC3, 0xA8 }, "pè")]
    [InlineData(new byte[] { 0x70, 0xE8, 0x20, 0x92 }, "pè ’")]
    public void ReadText_detects_the_encoding(byte[] bytes, string expected) =>
        Assert.Equal(expected, LyricsLoader.ReadText(Write("list.txt", bytes)));

    [Theory]
    [InlineData("frame past the tag", 0)]
    [InlineData("entry without its time", 1)]
    [InlineData("tag longer than the file", 0)]
    [InlineData("bad extended header", 0)]
    public void Malformed_tags_keep_what_was_read_before_the_fault(string fault, int items)
    {
        var sylt = Sylt(("One", 100));
        byte[] head = fault switch
        {
            "frame past the tag" => Tag(4, Text("TIT2", "Song"), [.. Ascii("SYLT"), .. SyncSafe(5000), 0, 0, .. sylt[10..]]),
            "entry without its time" => Tag(4, Text("TIT2", "Song"), [.. sylt[..4], .. SyncSafe(sylt.Length - 10 + 4), 0, 0, .. sylt[10..], .. Ascii("Two\0")]),
            "tag longer than the file" => [.. Ascii("ID3"), 4, 0, 0, .. SyncSafe(100000), .. Text("TIT2", "Song"), .. sylt[..12]],
            _ => [.. Ascii("ID3"), 4, 0, 0x40, .. SyncSafe(20), 0x7F, 0x7F, 0x7F, 0x7F, .. Text("TIT2", "Song")],
        };

        // The tail is empty, so only the head buffer is probed.
        var result = Id3LyricsParser.ProbeBuffers(head, [], 180000);

        Assert.Equal(items, result.Items.Count);
        Assert.Equal(fault == "bad extended header" ? null : "Song", result.Title);
    }

    [Fact]
    public void Head_and_tail_cover_the_tag_the_audio_key_and_the_lyrics3_block()
    {
        byte[] tag = [.. Ascii("ID3"), 4, 0, 0, .. SyncSafe(100000), .. new byte[100000]];
        var lyrics3 = Lyrics3("[00:01]" + new string('x', 300), "T", "A");
        var path = Write("big.mp3", [.. tag, .. Audio(400), .. lyrics3, .. Id3v1("T")]);

        var (head, tail) = Id3LyricsParser.ReadHeadAndTail(path);
        var mp3 = Mp3Info.Analyze(head, tail, new FileInfo(path).Length);

        // The head is the whole 100000-byte tag plus a fixed amount of audio, and the tail is the
        // Lyrics3 block plus the 128-byte ID3v1 tag.
        Assert.Equal(tag.Length + Id3LyricsParser.HeadAudioBytes, head.Length);
        Assert.Equal(lyrics3.Length + 128, tail.Length);
        Assert.Equal((tag.Length, 400L * 417), (mp3.AudioStart, mp3.AudioLength));
    }

    [Theory]
    [InlineData(true, LyricsSource.Sylt)]
    [InlineData(false, LyricsSource.LrcFile)]
    public void A_sylt_frame_wins_over_the_lrc_and_the_lrc_over_uslt(bool sylt, LyricsSource expected)
    {
        var frame = sylt ? Sylt(("Tag", 100)) : Frame("USLT", [3, .. Ascii("eng"), 0, .. Ascii("[00:00.10]Tag")]);
        var song = Write("song.mp3", [.. Tag(4, frame), .. Audio(5)]);
        var lrc = Write("song.lrc", Ascii("[00:02.00]File"));

        Assert.Equal(expected, Load(song, lrc).Source);
    }

    [Fact]
    public void Break_marks_become_line_ends_and_long_lines_break_at_a_word()
    {
        SyltLyricItem Item(string text) => new("", 0, text, false, 500, 0);
        // A lone "/" is dropped and marks the item before it as a line end. A leading backslash is
        // removed, and a trailing line break ends the line.
        var marked = Id3LyricsParser.SegmentIntoLines([Item("Hel"), Item("lo"), Item("/"), Item("\\world\r\n"), Item("again")]);
        var words = Id3LyricsParser.SegmentIntoLines(Enumerable.Range(0, 12).Select(i => Item($"word{i} ")).ToList());

        Assert.Equal(["Hel", "lo|", "world|", "again"], marked.Select(i => i.Text + (i.IsLineBreak ? "|" : "")));
        // Twelve words with no break marks are split into two lines of six at a word boundary.
        Assert.Equal(["word0 word1 word2 word3 word4 word5", "word6 word7 word8 word9 word10 word11"],
            StageLayout.GroupIntoLines(words).Select(l => l.Text));
    }

    [Theory]
    [InlineData(0, 0, LyricsSource.None, true)]
    [InlineData(2, 180000, LyricsSource.UsltPlain, true)]
    [InlineData(2, 1000, LyricsSource.Sylt, true)]
    [InlineData(2, 0, LyricsSource.Sylt, false)]
    [InlineData(2, 180000, LyricsSource.LrcFile, false)]
    public void LyricsCheck_warns_of_missing_unsynced_or_overlong_lyrics(int count, long duration, LyricsSource source, bool warns)
    {
        var items = Enumerable.Range(0, count).Select(i => new SyltLyricItem("", 1000 + i * 1000, "x", true, 500, 0)).ToList();
        Assert.Equal(warns, LyricsCheck.Warning(items, duration, source) is not null);
    }

    [Fact]
    public void Sung_lines_leave_the_stage_one_by_one_when_scrolling_and_by_the_page_otherwise()
    {
        // Four lines a second apart, each sung for half a second; two rows on the stage.
        var lines = StageLayout.GroupIntoLines([.. Enumerable.Range(0, 4).Select(i => new SyltLyricItem("", 1000 + i * 1000, "x", true, 500, 0))]);
        // Lines start at 1000 to 4000 ms and are sung for 500 ms each. When scrolling, each line
        // leaves as it is finished, and the last one never leaves.
        Assert.Equal([1500L, 2500L, 3500L, null], Enumerable.Range(0, 4).Select(i => StageLayout.LeavesAtMs(lines, i, 2, scrolling: true)));
        // Without scrolling, the first two-row page leaves when its second line ends at 2500 ms,
        // and the final page stays.
        Assert.Equal([2500L, 2500L, null, null], Enumerable.Range(0, 4).Select(i => StageLayout.LeavesAtMs(lines, i, 2, scrolling: false)));
    }

    [Fact]
    public void Dissolve_sends_its_amount_of_pieces_at_once_and_the_rest_before_its_end()
    {
        var pieces = Enumerable.Range(0, 20).ToList();
        var some = new DissolveOptions(1, 1, 40, "Up", "Sung");
        // With 40 as the third argument, 8 of the 20 pieces (40 %) are already moving at 1 ms.
        Assert.Equal(8, pieces.Count(p => some.Progress(p, 1) > 0));
        Assert.All(pieces, p => Assert.Equal(1, some.Progress(p, 1000)));
        var all = new DissolveOptions(2, 1, 100, "Up", "Sung");
        // With 100, every piece moves together and stands at 0.25 at 500 ms.
        Assert.All(pieces, p => Assert.Equal(0.25, all.Progress(p, 500), 6));
    }

    [Theory]
    [InlineData(5000, 6000, 2000, 4000)]   // a lyric 1 s in: pulled back to 2 s before it
    [InlineData(0, 1000, 2000, 0)]         // not before the song's start
    [InlineData(5000, 9000, 2000, 5000)]   // enough lead-in already
    [InlineData(5000, 4000, 2000, 5000)]   // the lyric is behind the start
    public void PaddedStartMs_gives_the_singer_the_lead_in(long start, long lyric, long threshold, long expected) =>
        Assert.Equal(expected, StageLayout.PaddedStartMs(start, lyric, threshold));

    [Theory]
    [InlineData(" #a1b2c3 ", "#A1B2C3")]
    [InlineData("a1b2c3", "#A1B2C3")]
    [InlineData("#a1b2c", null)]
    [InlineData("#GGGGGG", null)]
    [InlineData(null, null)]
    public void StageColors_Clean_accepts_six_hex_digits(string? typed, string? expected) =>
        Assert.Equal(expected, StageColors.Clean(typed));

    [Theory]
    [InlineData("#F97316")]
    [InlineData("#22C55E")]
    [InlineData("#7F7F7F")]
    public void StageColors_Hsv_round_trips(string hex)
    {
        var (h, s, v) = StageColors.ToHsv(hex);
        Assert.Equal(hex, StageColors.FromHsv(h, s, v));
    }

    [Fact]
    public void Stage_colours_follow_the_background()
    {
        Assert.Equal(("#FFFFFF", "#000000"), (StageColors.Ink("#000000"), StageColors.Ink("#FEF08A")));
        Assert.Equal("#808080", StageColors.AutoSung("#000000"));
        // Mix moves 34 % of the way from the first colour to the second and rounds; for example,
        // 0xF9 = 249 × 0.34 = 84.7 gives 0x55.
        Assert.Equal("#552707", StageColors.Mix("#000000", "#F97316", 34));
    }

    [Fact]
    public void ChordFrame_Normalize_keeps_the_frame_on_the_stage()
    {
        var frame = new ChordFrame(0.9, -0.2, 0.30004, 0.001).Normalize();
        // The first two values are clamped so that, with the third, they stay within 0–1. 0.9
        // becomes 0.7 beside a width of 0.3, the third is rounded, and the fourth is raised to
        // MinSize.
        Assert.Equal(new ChordFrame(0.7, 0, 0.3, ChordFrame.MinSize), frame);
        Assert.Equal(frame, frame.Normalize());
    }
}
