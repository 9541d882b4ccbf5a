using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using NAudio.Utils;
using NAudio.Wave;
using ZALNEVIK.Audio.Midi;
using ZALNEVIK.Core.Kfn;

namespace ZALNEVIK.Tests.Audio;

/// <summary>The audio, MIDI, KFN and MP4 files the Audio tests make, in a temp folder of their own.</summary>
internal static class AudioFiles
{
    public const string SoundFont = "/usr/share/sounds/sf2/TimGM6mb.sf2";

    /// <summary>FluidSynth keeps its Windows name in the code; here it is Debian's libfluidsynth3.</summary>
    [ModuleInitializer]
    internal static void MapNativeLibraries() =>
        NativeLibrary.SetDllImportResolver(typeof(FluidSynth).Assembly, (name, assembly, path) =>
            name == "libfluidsynth-3.dll" && NativeLibrary.TryLoad("libfluidsynth.so.3", out var handle) ? handle : 0);

    public static string Dir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zalnevik-audio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A tone of <paramref name="hz"/> between <paramref name="fromMs"/> and <paramref name="toMs"/>, silence around it.</summary>
    public static float[] Tone(int rate, int channels, long totalMs, double hz, float amplitude, long fromMs = 0, long toMs = long.MaxValue)
    {
        int frames = (int)(totalMs * rate / 1000);
        var samples = new float[frames * channels];
        for (int i = 0; i < frames; i++)
        {
            long ms = (long)i * 1000 / rate;
            if (ms < fromMs || ms >= toMs) continue;
            float v = amplitude * (float)Math.Sin(2 * Math.PI * hz * i / rate);
            for (int c = 0; c < channels; c++) samples[i * channels + c] = v;
        }
        return samples;
    }

    /// <summary>16-bit PCM WAV of the samples.</summary>
    public static string Wav(string dir, string name, float[] samples, int rate = 48000, int channels = 2)
    {
        var path = Path.Combine(dir, name);
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, channels));
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    public static byte[] WavBytes(float[] samples, int rate = 48000, int channels = 2)
    {
        var ms = new MemoryStream();
        using (var writer = new WaveFileWriter(new IgnoreDisposeStream(ms), new WaveFormat(rate, 16, channels)))
            writer.WriteSamples(samples, 0, samples.Length);
        return ms.ToArray();
    }

    /// <summary>A format 0 MIDI file: piano, middle C held for half a second at 120 BPM.</summary>
    public static string Midi(string dir)
    {
        byte[] track = [0x00, 0xC0, 0x00, 0x00, 0x90, 60, 100, 0x83, 0x60, 0x80, 60, 0, 0x00, 0xFF, 0x2F, 0x00];
        var bytes = new List<byte>();
        bytes.AddRange("MThd"u8.ToArray());
        bytes.AddRange(BigEndian(6));
        bytes.AddRange(new byte[] { 0, 0, 0, 1, 0x01, 0xE0 });
        bytes.AddRange("MTrk"u8.ToArray());
        bytes.AddRange(BigEndian(track.Length));
        bytes.AddRange(track);
        var path = Path.Combine(dir, "song.mid");
        File.WriteAllBytes(path, bytes.ToArray());
        return path;
    }

    /// <summary>A KFN file holding the given entries, none encrypted.</summary>
    public static string Kfn(string dir, params (string Name, KfnEntryType Type, byte[] Data)[] entries)
    {
        using var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write("KFNB"u8);
        w.Write("TITL"u8); w.Write((byte)2); w.Write(4); w.Write("Song"u8);
        w.Write("ENDH"u8); w.Write((byte)1); w.Write(0);
        w.Write(entries.Length);
        int offset = 0;
        foreach (var (name, type, data) in entries)
        {
            w.Write(name.Length); w.Write(Encoding.ASCII.GetBytes(name));
            w.Write((int)type); w.Write(data.Length); w.Write(offset); w.Write(data.Length); w.Write(0);
            offset += data.Length;
        }
        foreach (var e in entries) w.Write(e.Data);
        var path = Path.Combine(dir, "song.kfn");
        File.WriteAllBytes(path, s.ToArray());
        return path;
    }

    /// <summary>
    /// An MP4 with one AV1 video track of three samples (40 ms each at timescale 12800; key
    /// frames 1 and 3) in two chunks, and an av1C box holding <paramref name="config"/>.
    /// </summary>
    public static string Mp4(string dir, int[] sizes, byte[] config, string handler = "vide")
    {
        byte[] ftyp = Box("ftyp", [.. "isom"u8, 0, 0, 2, 0, .. "isomav01"u8]);
        var mdatBody = new byte[sizes.Sum()];
        byte[] mdat = Box("mdat", mdatBody);
        int first = ftyp.Length + 8;
        byte[] visual = [.. new byte[24], .. BE16(320), .. BE16(240), .. new byte[78 - 28]];
        byte[] av01 = Box("av01", [.. visual, .. Box("av1C", [0x81, 0, 0, 0, .. config])]);
        byte[] stbl = Box("stbl", [
            .. Box("stsd", [.. Full(), .. BigEndian(1), .. av01]),
            .. Box("stts", [.. Full(), .. BigEndian(1), .. BigEndian(sizes.Length), .. BigEndian(512)]),
            .. Box("stss", [.. Full(), .. BigEndian(2), .. BigEndian(1), .. BigEndian(3)]),
            .. Box("stsz", [.. Full(), .. BigEndian(0), .. BigEndian(sizes.Length), .. sizes.SelectMany(BigEndian)]),
            .. Box("stsc", [.. Full(), .. BigEndian(1), .. BigEndian(1), .. BigEndian(2), .. BigEndian(1)]),
            .. Box("stco", [.. Full(), .. BigEndian(2), .. BigEndian(first), .. BigEndian(first + sizes[0] + sizes[1])]),
        ]);
        byte[] mdia = Box("mdia", [
            .. Box("mdhd", [.. Full(), .. BigEndian(0), .. BigEndian(0), .. BigEndian(12800), .. BigEndian(512 * sizes.Length), 0, 0, 0, 0]),
            .. Box("hdlr", [.. Full(), .. BigEndian(0), .. Encoding.ASCII.GetBytes(handler), .. new byte[12], 0]),
            .. Box("minf", stbl),
        ]);
        byte[] moov = Box("moov", Box("trak", mdia));
        var path = Path.Combine(dir, "video.mp4");
        File.WriteAllBytes(path, [.. ftyp, .. mdat, .. moov]);
        return path;
    }

    private static byte[] Box(string type, byte[] body) => [.. BigEndian(8 + body.Length), .. Encoding.ASCII.GetBytes(type), .. body];
    private static byte[] Full() => [0, 0, 0, 0];
    private static byte[] BE16(int v) => [(byte)(v >> 8), (byte)v];

    private static byte[] BigEndian(int v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, v);
        return b;
    }
}
