/*
 * Writes KFN karaoke files by hand into a per-test temporary folder and checks that KfnFile reads
 * back the header tags, the entry table, the song.ini lyrics and the music. The music is AES-ECB
 * encrypted when a key tag is present. It also checks that entry streams seek and end within their
 * own entry, that a missing key is refused, and that MKF files made of a MIDI song followed by
 * audio bytes give their lyrics and audio. A fixed random seed makes the audio bytes the same on
 * every run, so reads can be compared with them directly.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;
using ZALNEVIK.Core.Kfn;
using ZALNEVIK.Core.Mkf;

namespace ZALNEVIK.Tests.Core;

public class KfnTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own folder, and Dispose removes
    /// it recursively.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("kfn").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Sixteen bytes, so it serves as an AES-128 key.
    /// </summary>
    static readonly byte[] Key = [.. Enumerable.Range(1, 16).Select(i => (byte)i)];
    // Not a whole number of AES blocks, and longer than one read of the entry stream.
    static readonly byte[] Audio = RandomBytes(70_001);

    /// <summary>
    /// The test expects the sync values 100, 150 and 200 back as 1000, 1500 and 2000 ms, and
    /// "Hel/lo" to join into "Hello". Source names song.mp3, which is the name of the second entry.
    /// </summary>
    const string SongIni = "[General]\r\nTitle=Ini title\r\nSource=1,I,song.mp3\r\n\r\n[Eff1]\r\nEnabled=1\r\nTextCount=1\r\n"
        + "Text0=Hel/lo world\r\nSync0=100,150,200\r\n";

    static byte[] RandomBytes(int n)
    {
        var b = new byte[n];
        // Seed 7 keeps the audio identical across runs.
        new Random(7).NextBytes(b);
        return b;
    }

    /// <summary>A KFN file: TITL and (with a key) FLID tags, song.ini, then the music entry, encrypted when there is a key.</summary>
    string WriteKfn(byte[]? key)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The layout is a four-byte signature, then tags, each made of a four-letter name, a type
        // byte, a little-endian length and the value bytes.
        w.Write("KFNB"u8);
        void Tag(string name, byte[] value)
        {
            w.Write(Encoding.ASCII.GetBytes(name));
            w.Write((byte)2);
            w.Write(value.Length);
            w.Write(value);
        }
        Tag("TITL", "Song title"u8.ToArray());
        if (key != null) Tag("FLID", key);
        // The header ends with the ENDH tag of type 1 carrying 0xFFFFFFFF.
        w.Write("ENDH"u8);
        w.Write((byte)1);
        w.Write(0xFFFFFFFFu);

        var ini = Encoding.ASCII.GetBytes(SongIni);
        var music = Audio;
        if (key != null)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            // Rounds up to whole 16-byte AES blocks; 70001 bytes become 70016.
            var padded = new byte[(Audio.Length + 15) / 16 * 16];
            Audio.CopyTo(padded, 0);
            // ECB without padding, so the stored data is 70016 bytes while the entry's declared
            // length stays 70001.
            music = aes.EncryptEcb(padded, PaddingMode.None);
        }
        // Each tuple is the name, the type, the stored bytes and the plain length.
        var entries = new[] { ("song.ini", 1, ini, ini.Length), ("song.mp3", 2, music, Audio.Length) };
        w.Write(entries.Length);
        var offset = 0;
        foreach (var (name, type, data, length) in entries)
        {
            w.Write(name.Length);
            w.Write(Encoding.ASCII.GetBytes(name));
            w.Write(type);
            w.Write(length);
            // Offsets count from the start of the data area and advance by the stored (possibly
            // padded) size.
            w.Write(offset);
            w.Write(data.Length);
            // The encrypted flag is 1 only for the music entry, and only when a key was written.
            w.Write(key != null && type == 2 ? 1 : 0);
            offset += data.Length;
        }
        // All entry data follows the table back to back, in table order.
        foreach (var (_, _, data, _) in entries) w.Write(data);
        var path = Path.Combine(_dir, "song.kfn");
        File.WriteAllBytes(path, ms.ToArray());
        return path;
    }

    [Fact]
    public void A_kfn_file_gives_its_entries_lyrics_and_decrypted_music()
    {
        var kfn = KfnFile.Open(WriteKfn(Key));
        Assert.Equal([KfnEntryType.SongIni, KfnEntryType.Music], kfn.Entries.Select(e => e.Type));

        var ini = kfn.ReadSongIni();
        // The title comes from the TITL tag rather than the ini's Title line, and no artist is
        // given.
        Assert.Equal(("Song title", (string?)null), kfn.TitleAndArtist(ini));
        var lyrics = ini!.Lyrics();
        Assert.Equal([1000L, 1500, 2000], lyrics.Select(l => l.Timestamp));
        Assert.Equal("Hello world", string.Concat(lyrics.Select(l => l.Text)).Trim());

        var music = kfn.MusicEntry(ini)!;
        Assert.True(music.Encrypted);
        // ReadEntry decrypts and trims back to the 70001 plain bytes.
        Assert.Equal(Audio, kfn.ReadEntry(music));

        using var s = kfn.OpenEntry(music);
        Assert.Equal(Audio.Length, s.Length);
        // The last 37 bytes straddle the padded final AES block, and a read after them must return
        // 0.
        s.Seek(-37, SeekOrigin.End);
        var tail = new byte[37];
        s.ReadExactly(tail);
        Assert.Equal(Audio[^37..], tail);
        Assert.Equal(0, s.Read(tail));
        s.Position = 5;
        Assert.Equal(Audio[5], (byte)s.ReadByte());
    }

    [Fact]
    public void An_encrypted_entry_without_a_key_is_refused()
    {
        var path = WriteKfn(Key);
        var bytes = File.ReadAllBytes(path);
        // Renaming the FLID tag leaves the file without its key.
        "XXXX"u8.CopyTo(bytes.AsSpan(bytes.AsSpan().IndexOf("FLID"u8)));
        File.WriteAllBytes(path, bytes);
        var kfn = KfnFile.Open(path);
        Assert.Throws<InvalidDataException>(() => kfn.OpenEntry(kfn.MusicEntry(kfn.ReadSongIni())!));
    }

    [Fact]
    public void A_plain_entry_stays_inside_its_window_and_owns_its_source()
    {
        var kfn = KfnFile.Open(WriteKfn(null));
        Assert.Equal(SongIni, Encoding.ASCII.GetString(kfn.ReadEntry(kfn.Entries[0])));
        Assert.Equal(Audio, kfn.ReadEntry(kfn.Entries[1]));

        var source = new MemoryStream(new byte[64]);
        // Disposing the entry stream must dispose the source stream it wraps; a disposed
        // MemoryStream reports CanRead false.
        new KfnEntryStream(source, new KfnEntry("x"u8.ToArray(), KfnEntryType.Music, 8, 8, 8, false), null).Dispose();
        Assert.False(source.CanRead);
    }

    string WriteMkf(byte[] midi)
    {
        var path = Path.Combine(_dir, "song.mkf");
        // An MKF file here is the MIDI bytes immediately followed by the audio bytes.
        File.WriteAllBytes(path, [.. midi, .. Audio]);
        return path;
    }

    [Fact]
    public void An_mkf_file_gives_its_lyrics_and_mp3()
    {
        var path = WriteMkf(Smf.Song());
        // The path is passed upper-cased, so the extension check must ignore case.
        Assert.True(MkfFile.IsMkfPath(path.ToUpperInvariant()));
        var mkf = MkfFile.Open(path);
        Assert.Equal(Audio.Length, mkf.AudioLength);
        Assert.Equal("Hello world", string.Concat(mkf.Lyrics(null).Select(l => l.Text)).Trim());

        using var audio = mkf.OpenAudio();
        var all = new byte[audio.Length];
        audio.ReadExactly(all);
        Assert.Equal(Audio, all);
        audio.Position = 3;
        Assert.Equal(Audio[3], (byte)audio.ReadByte());
    }

    [Theory]
    [InlineData("not a MIDI")]
    [InlineData("one track short")]
    public void A_broken_mkf_file_is_refused(string fault)
    {
        var midi = Smf.Song();
        // A standard MIDI file starts with "MThd", and byte 11 is the low byte of its big-endian
        // track count.
        if (fault == "not a MIDI") midi[0] = (byte)'X';
        else midi[11]++; // the header counts one track more than there is
        Assert.Throws<InvalidDataException>(() => MkfFile.Open(WriteMkf(midi)));
    }
}
