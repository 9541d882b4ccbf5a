using System.Text;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Kfn;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Mkf;

namespace ZALNEVIK.Core.Lyrics;

/// <summary>Reads a song's lyrics from wherever its kind keeps them, and text files in whatever encoding they were saved.</summary>
public static class LyricsLoader
{
    /// <summary>The timeline untimed text is spread over when the song's length is not known.</summary>
    public const long DefaultTimelineMs = 180000;

    /// <summary>
    /// The song's lyrics: a MIDI/KAR file's lyric events, a KFN's song.ini, an MKF's lyrics; for
    /// audio files the MP3's SYLT frame first, then the .lrc beside the song, then the MP3's other
    /// lyrics (as <see cref="Library.LibraryScanner.ChooseKind"/> ranks them). The code page decodes
    /// MIDI, KFN and MKF text; untimed text is spread over <paramref name="durationMs"/>.
    /// </summary>
    public static ParsedLyricsResult Load(SongListItem song, long durationMs, int? codePage)
    {
        var path = song.Path;
        var timeline = durationMs > 0 ? durationMs : DefaultTimelineMs;
        if (song.IsMidi)
        {
            var midi = MidiLyrics.Extract(MidiFile.Load(path), codePage);
            return new(midi?.Title, midi?.Artist, midi?.Items, Source(midi?.Items, LyricsSource.Midi), null);
        }
        if (song.IsKfn)
        {
            var kfn = KfnFile.Open(path);
            var ini = kfn.ReadSongIni();
            var items = ini?.Lyrics(codePage);
            var (title, artist) = kfn.TitleAndArtist(ini, codePage);
            return new(title, artist, items, Source(items, LyricsSource.Kfn), null);
        }
        if (song.IsMkf)
        {
            var items = MkfFile.Open(path).Lyrics(codePage);
            return new(null, null, items, Source(items, LyricsSource.Mkf), null);
        }

        ParsedLyricsResult? probe = null;
        if (path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            var (head, tail) = Id3LyricsParser.ReadHeadAndTail(path);
            probe = Id3LyricsParser.ProbeBuffers(head, tail, (int)Math.Min(timeline, int.MaxValue));
        }
        if (probe is { Source: LyricsSource.Sylt }) return probe;
        if (song.LrcPath is { } lrcPath && File.Exists(lrcPath))
        {
            var lrc = Id3LyricsParser.ParseLrc(ReadText(lrcPath), timeline);
            if (lrc.Items.Count > 0)
                return new(probe?.Title ?? lrc.Title, probe?.Artist ?? lrc.Artist, lrc.Items, LyricsSource.LrcFile, probe?.Chords);
        }
        return probe ?? new(null, null, null, LyricsSource.None, null);
    }

    private static LyricsSource Source(IReadOnlyList<SyltLyricItem>? items, LyricsSource source) =>
        items is { Count: > 0 } ? source : LyricsSource.None;

    /// <summary>
    /// A text file's content: a byte order mark decides (UTF-8, UTF-16 LE or BE); without one the
    /// text is UTF-8 when it decodes as such, else Windows Latin-1.
    /// </summary>
    public static string ReadText(string path)
    {
        var b = File.ReadAllBytes(path);
        if (b is [0xEF, 0xBB, 0xBF, ..]) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        if (b is [0xFF, 0xFE, ..]) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b is [0xFE, 0xFF, ..]) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        try { return new UTF8Encoding(false, true).GetString(b); }
        catch (DecoderFallbackException) { return TextDecoding.DecodeLatin1(b, 0, b.Length); }
    }
}
