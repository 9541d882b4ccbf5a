using System.Buffers.Binary;
using ZALNEVIK.Core.Kfn;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Core.Mkf;

/// <summary>
/// An .mkf file: MP3 audio packed with its karaoke lyrics as MIDI. What is read, and nothing more:
/// <list type="number">
/// <item>a Standard MIDI File at offset 0: the "MThd" chunk (4-byte id, 4-byte big-endian length of
/// at least 6, the header whose bytes 2..3 are the big-endian track count), then exactly that many
/// "MTrk" chunks (4-byte id, 4-byte big-endian length, data). Its text/lyric meta events carry the
/// timed syllables, read as in a .kar file (<see cref="MidiLyrics.Extract"/>);</item>
/// <item>the MP3 audio: every byte from the end of the last "MTrk" chunk to the end of the file.</item>
/// </list>
/// There is no header of its own and no index.
/// </summary>
public sealed class MkfFile
{
    public const string Extension = ".mkf";

    readonly string _path;
    readonly byte[] _midi;
    readonly long _audioOffset;

    /// <summary>Length of the MP3 audio in bytes.</summary>
    public long AudioLength { get; }

    MkfFile(string path, byte[] midi, long audioOffset, long audioLength)
    {
        _path = path;
        _midi = midi;
        _audioOffset = audioOffset;
        AudioLength = audioLength;
    }

    public static bool IsMkfPath(string path) =>
        Path.GetExtension(path).Equals(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>The path as shown: an MKF is one file on disk, so every path shows as it is.</summary>
    public static string DisplayPath(string path) => path;

    /// <summary>Reads where the MIDI part ends and the audio begins.</summary>
    public static MkfFile Open(string path)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> head = stackalloc byte[14];
        if (s.Read(head) < 14 || !head.StartsWith("MThd"u8) || BinaryPrimitives.ReadUInt32BigEndian(head[4..]) is var hlen && hlen < 6)
            throw new InvalidDataException("Non è un file MKF.");
        var tracks = BinaryPrimitives.ReadUInt16BigEndian(head[10..]);
        var end = 8L + hlen;
        for (var i = 0; i < tracks; i++)
        {
            s.Position = end;
            // A chunk that is not a track, or one running past the end, leaves no audio to find.
            if (s.Read(head[..8]) < 8 || !head.StartsWith("MTrk"u8)
                || (end += 8 + BinaryPrimitives.ReadUInt32BigEndian(head[4..])) > s.Length)
                throw new InvalidDataException("File MKF non valido.");
        }
        var midi = new byte[end];
        s.Position = 0;
        s.ReadExactly(midi);
        return new MkfFile(path, midi, end, s.Length - end);
    }

    /// <summary>Timed syllables of the MIDI part, split into lines; a code page, if given, decodes the text.</summary>
    public List<SyltLyricItem> Lyrics(int? codePage) =>
        [.. MidiLyrics.Extract(MidiFile.Parse(_midi), codePage)?.Items ?? []];

    /// <summary>A seekable stream on the MP3 audio; the caller disposes it.</summary>
    public Stream OpenAudio()
    {
        var s = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.RandomAccess);
        var audio = new KfnEntry("audio.mp3"u8.ToArray(), KfnEntryType.Music, (int)AudioLength, _audioOffset, (int)AudioLength, false);
        return new KfnEntryStream(s, audio, null);
    }
}
