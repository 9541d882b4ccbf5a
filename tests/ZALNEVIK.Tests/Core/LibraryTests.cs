/*
 * Builds small MP3, MP4 and MKV files in a temporary folder and exercises the library layer:
 * scanning folders into the song database, ranked and fuzzy search, merging watcher changes,
 * rewriting ID3v2.3 and v2.4 tags, path containment rules, handling of dropped files, splitting
 * artist and title from file names, and video codec detection. Scanning relies on tags, LRC files
 * beside songs and file names together, and a second scan reports unchanged and vanished songs.
 * The tag tests check that frames the writer does not manage survive byte for byte, and that a
 * rejected write leaves the file untouched.
 */
using System.Text;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Library;
using Xunit;

namespace ZALNEVIK.Tests.Core;

public sealed class LibraryTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zalnevik-lib-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Joins the parts under the test's temporary folder.
    /// </summary>
    private string P(params string[] parts) => Path.Combine([_dir, .. parts]);

    /// <summary>Silent MPEG-1 Layer III frames, 128 kbps at 44.1 kHz: 417 bytes each.</summary>
    private static byte[] Mp3Frames(int count)
    {
        // Only the four header bytes are set; the rest of each frame is zero.
        var frame = new byte[417];
        frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x64;
        return Enumerable.Repeat(frame, count).SelectMany(f => f).ToArray();
    }

    private static string Mp3(string path, int frames = 40)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Mp3Frames(frames));
        return path;
    }

    /// <summary>An ID3v2 frame with a plain 2.3 size.</summary>
    private static byte[] Frame(string id, byte[] data) =>
        [.. Encoding.ASCII.GetBytes(id), 0, 0, (byte)(data.Length >> 8), (byte)data.Length, 0, 0, .. data];

    /// <summary>
    /// Version, then zero revision and flags, with the size in syncsafe form (seven bits per byte)
    /// in the last two bytes only, allowing up to 16383.
    /// </summary>
    private static byte[] Tag(int version, byte[] body) =>
        [(byte)'I', (byte)'D', (byte)'3', (byte)version, 0, 0, 0, 0, (byte)(body.Length >> 7), (byte)(body.Length & 0x7F), .. body];

    [Fact]
    public void Scan_registers_songs_from_tags_lrc_and_file_names_and_marks_vanished_ones()
    {
        var tagged = Mp3(P("Rock", "track01.mp3"));
        var tags = Id3TagFile.Read(tagged);
        tags.Texts["TIT2"] = "Bohemian Rhapsody";
        tags.Texts["TPE1"] = "Queen";
        Id3TagFile.Write(tagged, tags);
        // An LRC file with the song's base name next to it makes the song's kind LrcFile.
        File.WriteAllText(P("Rock", "track01.lrc"), "[00:01.00]Is this the real life\n");
        var untagged = Mp3(P("Pop", "ABBA - Waterloo.mp3"));
        // A non-audio file, which is not counted in Total.
        File.WriteAllText(P("Pop", "cover.jpg"), "not a song");

        var songs = new SongRepository(new Database(P("library.db")));
        var scanner = new LibraryScanner(songs);
        var first = scanner.Scan(_dir, null, CancellationToken.None);

        Assert.Equal((2, 2, 0), (first.Total, first.Added, first.Errors));
        var queen = songs.GetByPath(tagged)!;
        Assert.Equal(("Queen", "Bohemian Rhapsody", SongKind.LrcFile), (queen.Artist, queen.Title, queen.Kind));
        Assert.Equal(P("Rock"), queen.Folder);
        // An MPEG-1 Layer III frame holds 1152 samples, about 26.1 ms at 44.1 kHz, so 40 frames
        // last about 1045 ms.
        Assert.InRange(queen.DurationMs, 1000, 1100); // 40 frames of 26 ms
        var abba = songs.GetByPath(untagged)!;
        // With no tags, artist and title come from the "Artist - Title" file name.
        Assert.Equal(("ABBA", "Waterloo", SongKind.None), (abba.Artist, abba.Title, abba.Kind));

        File.Delete(untagged);
        var second = scanner.Scan(_dir, null, CancellationToken.None);
        // After the delete, the one remaining song is unchanged, nothing is added, one song is
        // counted missing, and the missing song no longer resolves by path.
        Assert.Equal((1, 0, 1), (second.Unchanged, second.Added, second.Missing));
        Assert.Null(songs.GetByPath(untagged));
    }

    [Fact]
    public void Search_finds_songs_by_words_prefixes_folders_and_near_spellings()
    {
        var songs = new SongRepository(new Database(P("library.db")));
        songs.UpsertBatch(
        [
            new SongRecord(P("Rock", "q.mp3"), null, null, SongKind.Sylt, "Queen", "Bohemian Rhapsody", 0, 1, 1, "k1"),
            new SongRecord(P("Pop", "w.mp3"), null, null, SongKind.Sylt, "ABBA", "Waterloo", 0, 1, 1, "k2"),
            new SongRecord(P("Pop", "d.mp3"), null, null, SongKind.Sylt, "ABBA", "Dancing Queen", 0, 1, 1, "k3"),
        ]);
        // Runs a search and returns the titles in ranked order.
        string[] Titles(string text, bool fuzzy = false) => songs.Search(new SongQuery(text, Fuzzy: fuzzy)).Select(s => s.Title).ToArray();

        // the artist matched whole ranks before the word inside a title
        Assert.Equal(["Bohemian Rhapsody", "Dancing Queen"], Titles("queen"));
        Assert.Equal(["Bohemian Rhapsody"], Titles("queen bohem"));
        Assert.Equal(["Waterloo"], Titles("waterl"));
        // "rock" matches only the song's folder name.
        Assert.Equal(["Bohemian Rhapsody"], Titles("rock"));
        // The misspelling matches nothing unless fuzzy matching is on.
        Assert.Empty(Titles("rapsody"));
        Assert.Equal(["Bohemian Rhapsody"], Titles("rapsody", fuzzy: true));
    }

    [Fact]
    public void Watcher_batch_merges_repeats_and_drops_folders_inside_recursive_ones()
    {
        var merged = LibraryWatcher.Merge(
        [
            new(P("a", "b"), false),
            new(P("a") + Path.DirectorySeparatorChar, true),
            new(P("a"), false),
            new(P("ab"), false),
            new(P("c"), false),
            new(P("C"), false),
        ]);

        // "a" given with and without a trailing separator becomes one recursive entry, "a/b" is
        // dropped as lying inside it, and "ab" stays because it is only a name prefix.
        Assert.Equal([new FolderChange(P("a"), true), new FolderChange(P("ab"), false)], merged.Take(2));
        // "c" and "C" merge into one entry; the assertion ignores case because either spelling may
        // be kept.
        Assert.Equal(P("c"), merged[2].Folder, ignoreCase: true);
        Assert.Equal(3, merged.Count);
    }

    [Theory]
    [InlineData(3, "TYER")]
    [InlineData(4, "TDRC")]
    public void Tags_written_read_back_and_other_frames_kept(int version, string yearFrame)
    {
        var path = P("song.mp3");
        // A USLT frame with encoding 0, language "eng", an empty descriptor and the text.
        var lyrics = Frame("USLT", [0, .. "eng"u8, 0, .. "la la la"u8]);
        byte[] audio = Mp3Frames(3);
        File.WriteAllBytes(path, [.. Tag(version, [.. Frame("TIT2", [0, .. "Old"u8]), .. lyrics]), .. audio]);

        var tags = Id3TagFile.Read(path);
        Assert.Equal("Old", tags.Texts["TIT2"]);
        // Text outside Latin-1, so the writer must choose a Unicode encoding for it.
        tags.Texts["TIT2"] = "Città – 北京";
        tags.Texts["TYER"] = "1975";
        // "TXXX:mood" addresses a user-defined text frame by its description.
        tags.Texts["TXXX:mood"] = "happy";
        tags.Comment = "duet";
        tags.Cover = new Id3Picture("image/png", [1, 2, 3]);
        Id3TagFile.Write(path, tags);

        var back = Id3TagFile.Read(path);
        // Keys come back in the order they were set.
        Assert.Equal(["TIT2", "TYER", "TXXX:mood"], back.Texts.Keys);
        Assert.Equal(("Città – 北京", "1975", "happy", "duet"), (back.Texts["TIT2"], back.Texts["TYER"], back.Texts["TXXX:mood"], back.Comment));
        Assert.Equal(new byte[] { 1, 2, 3 }, back.Cover!.Data);
        Assert.False(back.CoverChanged);
        var bytes = File.ReadAllBytes(path);
        // The USLT frame, which is not edited through Texts, is kept byte for byte.
        Assert.True(bytes.AsSpan().IndexOf(lyrics) > 0);
        // The year set as TYER is stored as TYER in a v2.3 tag and as TDRC in a v2.4 tag.
        Assert.True(bytes.AsSpan().IndexOf(Encoding.ASCII.GetBytes(yearFrame)) > 0);
        Assert.True(bytes.AsSpan().EndsWith(audio));
        // Byte 3 of the file is the tag's major version, which is kept.
        Assert.Equal(version, bytes[3]);

        // an unchanged cover is kept; removing a text drops its frame
        back.Texts.Remove("TXXX:mood");
        Id3TagFile.Write(path, back);
        var again = Id3TagFile.Read(path);
        Assert.False(again.Texts.ContainsKey("TXXX:mood"));
        Assert.Equal("image/png", again.Cover!.MimeType);
    }

    [Fact]
    public void Tag_write_refuses_a_non_text_frame_name_and_leaves_the_file()
    {
        var path = Mp3(P("song.mp3"), 3);
        var tags = Id3TagFile.Read(path);
        tags.Texts["APIC"] = "x";
        // APIC is not a text frame, so the write throws.
        Assert.Throws<Id3TagException>(() => Id3TagFile.Write(path, tags));
        Assert.Equal(Mp3Frames(3), File.ReadAllBytes(path));
        // After the refused write, the folder holds only the song, with no leftover temporary
        // file.
        Assert.Equal([Path.GetFileName(path)], Directory.GetFiles(_dir).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(2, 20, 20)]   // ID3v2.2 is not read
    [InlineData(3, 500, 20)]  // the tag claims more than the file holds
    [InlineData(3, 30, 30)]   // a frame runs past the tag's end
    public void Tag_read_rejects_broken_tags(int version, int claimedSize, int realSize)
    {
        var path = P("bad.mp3");
        // A TIT2 header claiming 100 bytes, followed by zero bytes up to realSize.
        byte[] body = [.. "TIT2"u8, 0, 0, 0, 100, 0, 0, .. new byte[realSize - 10]];
        var tag = Tag(version, body);
        // Overwrites the tag size with the claimed value, written in the same syncsafe form.
        tag[8] = (byte)(claimedSize >> 7); tag[9] = (byte)(claimedSize & 0x7F);
        File.WriteAllBytes(path, tag);
        Assert.Throws<Id3TagException>(() => Id3TagFile.Read(path));
    }

    /// <summary>
    /// Rows show that comparison ignores case and a trailing separator, that "/m/ab" is not under
    /// "/m/a", and that IsUnder excludes the folder itself.
    /// </summary>
    [Theory]
    [InlineData("/m/a/b", "/m/a", true, true)]
    [InlineData("/m/a/b", "/m/a/", true, true)]
    [InlineData("/M/A/b", "/m/a", true, true)]
    [InlineData("/m/a", "/m/a", false, true)]
    [InlineData("/m/a/", "/m/a", false, true)]
    [InlineData("/m/ab", "/m/a", false, false)]
    [InlineData("/m", "/m/a", false, false)]
    [InlineData("/m", "/", true, true)]
    public void IsUnder_is_strict_and_IsSameOrUnder_takes_the_folder_itself(string path, string root, bool under, bool sameOrUnder)
    {
        Assert.Equal(under, LibraryPaths.IsUnder(path, root));
        Assert.Equal(sameOrUnder, LibraryPaths.IsSameOrUnder(path, root));
    }

    [Fact]
    public void Roots_cover_folders_inside_them_as_written()
    {
        string[] roots = [P("Songs"), P("Other", "Deep")];
        Assert.Equal(P("Songs"), LibraryPaths.CoveringRoot(P("Songs", "Rock"), roots));
        // "Songs2" only shares a prefix with "Songs", so no root covers it.
        Assert.Null(LibraryPaths.CoveringRoot(P("Songs2"), roots));
        Assert.Equal([P("Other", "Deep")], LibraryPaths.CoveredRoots(P("Other"), roots));
        // CoveredRoots returns roots strictly inside the folder, so a root does not cover itself.
        Assert.Empty(LibraryPaths.CoveredRoots(P("Other", "Deep"), roots));
    }

    [Fact]
    public void Dropped_paths_give_folders_and_the_songs_chosen()
    {
        Directory.CreateDirectory(P("Party"));
        var song = Mp3(P("Pop", "a.mp3"), 1);
        var other = Mp3(P("Pop", "b.mp3"), 1);
        File.WriteAllText(P("Pop", "notes.txt"), "");

        var (folders, catalogs) = LibraryPaths.DroppedFolders([P("Party"), song, other, P("Pop", "notes.txt"), P("gone.mp3")]);

        // Pop is listed once although two songs from it were dropped, and the missing file adds
        // nothing.
        Assert.Equal([P("Party"), P("Pop")], folders);
        // Only folders dropped as folders are returned as catalogs.
        Assert.Equal([P("Party")], catalogs);
        Assert.Equal([song, other], LibraryPaths.OpenedFiles([P("Party"), song, other]));
        // The playlist takes the shared folder's name, or "" when the songs come from different
        // folders.
        Assert.Equal("Pop", LibraryPaths.PlaylistName([song, other]));
        Assert.Equal("", LibraryPaths.PlaylistName([song, Mp3(P("Rock", "c.mp3"), 1)]));
    }

    /// <summary>
    /// Only a dash with a space on both sides splits, at its first occurrence, and an empty side
    /// gives no split.
    /// </summary>
    [Theory]
    [InlineData("Queen - Bohemian Rhapsody", "Queen", "Bohemian Rhapsody")]
    [InlineData("AC-DC – Thunderstruck", "AC-DC", "Thunderstruck")]
    [InlineData("a - b - c", "a", "b - c")]
    [InlineData("Jay-Z", null, null)]
    [InlineData(" - Title", null, null)]
    [InlineData("Artist - ", null, null)]
    public void Split_cuts_at_the_first_spaced_dash_into_two_parts(string name, string? artist, string? title)
    {
        var split = FilenameMetadata.Split(name);
        Assert.Equal(artist, split?.Artist);
        Assert.Equal(title, split?.Title);
    }

    [Fact]
    public void File_names_take_the_known_artist_whichever_side_it_stands()
    {
        var known = new KnownArtists(["Queen"], []);
        // The known artist is taken from the right side, and underscores become spaces.
        Assert.Equal(("Queen", "Bohemian Rhapsody"), FilenameMetadata.Parse("/x/Bohemian_Rhapsody - Queen.mp3", known));
        Assert.Equal(("Somebody", "Else"), FilenameMetadata.Parse("/x/Somebody - Else.mp3", known));
        // Runs of spaces collapse to one, and with no dash the whole name becomes the title.
        Assert.Equal(((string?)null, "Just a title"), FilenameMetadata.Parse("/x/Just  a_title.mp3"));
    }

    [Fact]
    public void Codec_check_reads_the_video_track_format()
    {
        static byte[] Box(string type, params byte[][] content)
        {
            var body = content.SelectMany(c => c).ToArray();
            int n = 8 + body.Length;
            // Box size is big-endian and includes the eight-byte header.
            return [(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n, .. Encoding.ASCII.GetBytes(type), .. body];
        }
        // a track with empty sample tables: its handler, a 1000 Hz timescale and one sample entry
        static byte[] Trak(string handler, string format) => Box("trak", Box("mdia",
            Box("hdlr", [.. new byte[8], .. Encoding.ASCII.GetBytes(handler), .. new byte[12]]),
            Box("mdhd", [.. new byte[12], 0, 0, 3, 232, .. new byte[8]]),
            Box("minf", Box("stbl", Box("stsd", [0, 0, 0, 0, 0, 0, 0, 1], Box(format, new byte[78])),
                Box("stsz", new byte[12]), Box("stts", new byte[8]), Box("stsc", new byte[8]), Box("stco", new byte[8])))));
        // the movie box after the media data, as unoptimised files have it
        File.WriteAllBytes(P("av1.mp4"), [.. Box("ftyp", new byte[8]), .. Box("mdat", new byte[64]), .. Box("moov", Trak("soun", "mp4a"), Trak("vide", "av01"))]);
        // The movie box comes first here, and the only track is H.264.
        File.WriteAllBytes(P("h264.mp4"), [.. Box("ftyp", new byte[8]), .. Box("moov", Trak("vide", "avc1"))]);
        // Just four header bytes and the HEVC codec ID text, with no container structure around
        // them.
        File.WriteAllBytes(P("hevc.mkv"), [0x1A, 0x45, 0xDF, 0xA3, .. "V_MPEGH/ISO/HEVC"u8]);

        Assert.Equal(VideoCodec.Av1, VideoCodec.RequiredExtension(P("av1.mp4")));
        // H.264 needs no extra extension, so the result is null.
        Assert.Null(VideoCodec.RequiredExtension(P("h264.mp4")));
        Assert.Equal(VideoCodec.Hevc, VideoCodec.RequiredExtension(P("hevc.mkv")));
    }
}
