/*
 * Checks the file readers beside the engine: where SilenceScanner finds sound and how loud it is,
 * the sample tables Mp4VideoTrack reads from a generated MP4, ArchiveAudioReader pulling the song
 * audio out of a KFN archive, and the SoundFont preset catalog with its General MIDI fallback.
 * Every input file is written by AudioFiles into a fresh directory, so the expected offsets, sizes
 * and sample values follow from what that helper writes.
 */
using NAudio.Wave;
using Xunit;
using ZALNEVIK.Audio;
using ZALNEVIK.Audio.Midi;
using ZALNEVIK.Core.Kfn;
using ZALNEVIK.Core.Library;

namespace ZALNEVIK.Tests.Audio;

public class FileTests
{
    [Fact]
    public void SilenceScannerFindsWhereSoundStartsAndEndsAndItsLoudness()
    {
        // One second of silence, two of a 1 kHz tone at -10.5 dBFS, one of silence.
        var wav = AudioFiles.Wav(AudioFiles.Dir(), "take.wav",
            AudioFiles.Tone(44100, 2, 4000, 1000, 0.3f, 1000, 3000), 44100);

        // The tone runs from 1000 to 3000 ms; the scanner reports a span 100 ms wider on each
        // side, 900 and 3100.
        Assert.Equal((900L, 3100L), SilenceScanner.Scan(wav));
        Assert.Equal(900, SilenceScanner.ScanStart(wav));
        Assert.Equal(3100, SilenceScanner.ScanEnd(wav));
        // A full-scale 1 kHz stereo tone reads 0 LUFS; the silence is gated out.
        Assert.Equal(20 * Math.Log10(0.3), SilenceScanner.ScanLoudness(wav)!.Value, 1.0);
    }

    [Fact]
    public void SilentFileHasNoLoudness()
    {
        var wav = AudioFiles.Wav(AudioFiles.Dir(), "silence.wav", new float[48000 * 2 * 2]);
        // Two seconds of zeros: with everything gated out the result is null, not a very low
        // number.
        Assert.Null(SilenceScanner.ScanLoudness(wav));
    }

    [Fact]
    public void Mp4VideoTrackReadsTheSampleTables()
    {
        // Three samples of 10, 20 and 30 bytes, then the bytes expected back as the codec
        // configuration.
        var path = AudioFiles.Mp4(AudioFiles.Dir(), [10, 20, 30], [0x0A, 0x0B, 0x0C]);

        var track = Mp4VideoTrack.Read(path)!;

        Assert.Equal("av01", track.Codec);
        Assert.Equal((320, 240, 3, 120L), (track.Width, track.Height, track.Count, track.DurationMs));
        Assert.Equal([10, 20, 30], track.Sizes);
        // ftyp (24 bytes) and the mdat header come first; the third sample opens the second chunk.
        Assert.Equal([32L, 42L, 62L], track.Offsets);
        // Times are in track timescale units; 512 of them make 40 ms, so three samples give the
        // 120 ms duration.
        Assert.Equal([0L, 512L, 1024L], track.Times);
        Assert.Equal(40, track.Ms(track.Durations[1]));
        Assert.Equal([0x0A, 0x0B, 0x0C], track.Config);
        // Sample 2 (40 ms) is no key frame: seeking there starts from sample 1.
        Assert.Equal((0, 0, 2), (track.KeyFrameAt(50), track.KeyFrameAt(79), track.KeyFrameAt(80)));
    }

    [Fact]
    public void Mp4VideoTrackIsNullWithoutAVideoTrack()
    {
        var dir = AudioFiles.Dir();
        // An MP4 whose only track has a sound handler, and a WAV that is no MP4 at all, both give
        // null rather than an exception.
        Assert.Null(Mp4VideoTrack.Read(AudioFiles.Mp4(dir, [10, 20, 30], [], handler: "soun")));
        Assert.Null(Mp4VideoTrack.Read(AudioFiles.Wav(dir, "a.wav", new float[100])));
    }

    [Fact]
    public void KfnSongAudioThroughArchiveAudioReader()
    {
        var tone = AudioFiles.Tone(48000, 2, 500, 440, 0.5f);
        // The test expects base.wav's samples, so the entry named by Source in Song.ini wins over
        // other.wav listed before it.
        var path = AudioFiles.Kfn(AudioFiles.Dir(),
            ("Song.ini", KfnEntryType.SongIni, "[General]\nSource=1,I,base.wav\n"u8.ToArray()),
            ("other.wav", KfnEntryType.Music, AudioFiles.WavBytes(new float[960])),
            ("base.wav", KfnEntryType.Music, AudioFiles.WavBytes(tone)));

        using var reader = ArchiveAudioReader.Open(path);
        // 100 spare floats show that the reader stops at the end of the tone.
        var samples = new float[tone.Length + 100];
        int read = 0;
        // Reads until Read returns 0, since one call may return fewer floats than asked for.
        for (int n; (n = ((ISampleProvider)reader).Read(samples, read, samples.Length - read)) > 0;) read += n;

        Assert.Equal(500, reader.TotalTime.TotalMilliseconds, 1);
        Assert.Equal(tone.Length, read);
        // Every 97th sample is compared within 0.0001.
        for (int i = 0; i < tone.Length; i += 97) Assert.Equal(tone[i], samples[i], 0.0001);
    }

    [Fact]
    public void KfnWithoutMusicIsRefused()
    {
        var path = AudioFiles.Kfn(AudioFiles.Dir(), ("Song.ini", KfnEntryType.SongIni, "[General]\n"u8.ToArray()));
        // An archive holding only Song.ini is rejected at Open.
        Assert.Throws<InvalidDataException>(() => ArchiveAudioReader.Open(path));
    }

    [Fact]
    public void SoundFontPresetsFromTheFileOrGeneralMidi()
    {
        // .Result blocks on the asynchronous catalog load.
        var presets = SoundFontCatalog.GetAsync(AudioFiles.SoundFont).Result;
        Assert.True(presets.Melodic.Count >= 128);
        Assert.NotEmpty(presets.DrumKits);

        var broken = Path.Combine(AudioFiles.Dir(), "broken.sf2");
        File.WriteAllText(broken, "no SoundFont");
        Assert.False(FluidSynth.CanLoad(broken));
        // A file FluidSynth cannot load yields the shared GeneralMidiOnly instance itself.
        Assert.Same(SoundFontPresets.GeneralMidiOnly, SoundFontCatalog.GetAsync(broken).Result);
    }

    [Theory]
    [InlineData(0, 0, false, "Acoustic Grand Piano")]
    [InlineData(8, 33, false, "Electric Bass (finger)")]
    [InlineData(0, 25, true, "Standard")]
    public void PresetNameFallsBackLikeTheSynth(int bank, int program, bool drum, string name)
    {
        // With only the General MIDI table, bank 8 still gets the bank 0 melodic name, and drum
        // program 25 gets the standard kit.
        Assert.Equal(name, SoundFontPresets.GeneralMidiOnly.NameOf(bank, program, drum));
    }
}
