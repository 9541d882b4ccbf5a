using System.Text;
using Xunit;
using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Tests.Core;

/// <summary>Builds Standard MIDI Files for the tests: format 1, 480 ticks per quarter.</summary>
internal static class Smf
{
    public static byte[] File(params byte[][] tracks)
    {
        byte[] header = [.. "MThd"u8, 0, 0, 0, 6, 0, 1, 0, (byte)tracks.Length, 0x01, 0xE0];
        return [.. header, .. tracks.SelectMany(t => t)];
    }

    /// <summary>A track from (delta ticks, event bytes), End of Track added.</summary>
    public static byte[] Track(params (int Delta, byte[] Bytes)[] events)
    {
        var body = events.Append((0, new byte[] { 0xFF, 0x2F, 0 }))
            .SelectMany(e => Vlq(e.Item1).Concat(e.Item2)).ToArray();
        byte[] len = [(byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length];
        return [.. "MTrk"u8, .. len, .. body];
    }

    public static byte[] Meta(byte type, byte[] data) => [0xFF, type, (byte)data.Length, .. data];
    public static byte[] Text(byte type, string s) => Meta(type, Encoding.ASCII.GetBytes(s));

    static IEnumerable<byte> Vlq(int v)
    {
        var bytes = new List<byte> { (byte)(v & 0x7F) };
        while ((v >>= 7) > 0) bytes.Insert(0, (byte)(0x80 | (v & 0x7F)));
        return bytes;
    }

    /// <summary>
    /// A karaoke song at 120 bpm in 4/4 (a beat is 500 ms): "Hel", "lo ", "world" at 0, 500 and
    /// 1000 ms; C major on channel 0 for one bar, then A minor; the guide (channel 3) sings along.
    /// It ends at 4000 ms.
    /// </summary>
    public static byte[] Song() => File(
        Track((0, Meta(0x51, [0x07, 0xA1, 0x20])), (0, Meta(0x58, [4, 2, 24, 8]))),
        Track((0, Text(0x01, "@TMy Song")), (0, Text(0x05, "Hel")), (480, Text(0x05, "lo ")), (480, Text(0x05, "world"))),
        Track(
            (0, [0x90, 60, 90]), (0, [0x90, 64, 90]), (0, [0x90, 67, 90]), (0, [0x93, 72, 90]),
            (960, [0x83, 72, 0]),
            (960, [0x80, 60, 0]), (0, [0x80, 64, 0]), (0, [0x80, 67, 0]),
            (0, [0x90, 57, 90]), (0, [0x90, 60, 90]), (0, [0x90, 64, 90]),
            (1920, [0x80, 57, 0]), (0, [0x80, 60, 0]), (0, [0x80, 64, 0])));
}

/// <summary>Records what the sequencer sends.</summary>
internal sealed class RecordingSink : IMidiSink
{
    public readonly List<(byte Status, byte Data1, byte Data2)> Sent = [];
    public int Frames;
    public void Render(int frames) => Frames += frames;
    public void Send(byte status, byte data1, byte data2) => Sent.Add((status, data1, data2));
    public void SysEx(byte[] data) { }
    public void SetDrum(int channel, bool drum) { }
    public void Reset() { }

    /// <summary>The last channel volume (CC7) sent to a channel.</summary>
    public int Volume(int ch) => Sent.Last(m => m.Status == (0xB0 | ch) && m.Data1 == 7).Data2;
}

public class MidiTests
{
    [Fact]
    public void A_karaoke_midi_gives_its_lyrics_and_chords()
    {
        var midi = MidiFile.Parse(Smf.Song());
        Assert.Equal(4000, midi.DurationMs);

        var lyrics = MidiLyrics.Extract(midi)!;
        Assert.Equal("My Song", lyrics.Title);
        Assert.Equal([0L, 500, 1000], lyrics.Items.Select(i => i.Timestamp));
        Assert.Equal("Hello world", string.Concat(lyrics.Items.Select(i => i.Text)).Trim());

        // "Full" reads the first seventeen qualities, up to add9.
        Assert.Equal(ChordQuality.AddNine, ChordDetails.Qualities(ChordDetails.Full)[^1]);
        var chords = MidiChords.Detect(midi, MidiSongSettings.GuideChannel, ChordDetails.Full);
        Assert.Equal([(0, ChordQuality.Major), (9, ChordQuality.Minor)], chords.Select(c => (c.Chord.Root, c.Chord.Quality)));
        Assert.Equal(2000, chords[1].StartMs);
    }

    [Fact]
    public void The_sequencer_plays_the_song_with_its_mix()
    {
        var seq = new MidiSequencer(MidiFile.Parse(Smf.Song()), 1000);
        var sink = new RecordingSink();
        var mix = new MidiSongSettings();
        mix.Channels[0].Octave = 1;
        mix.SetGuide(false);
        // As the player does: the start position first, then the song's mix.
        seq.Seek(0, sink);
        seq.SetMix(mix, sink);
        Assert.Equal(0, sink.Volume(3));
        Assert.Equal(100, sink.Volume(0));

        Assert.Equal(5500, seq.Process(10_000, sink));
        Assert.True(seq.Ended);
        Assert.Equal(5500, sink.Frames);
        // Channel 0 is an octave up; the guide still plays its notes, at volume 0.
        Assert.Equal([72, 76, 79, 69, 72, 76], sink.Sent.Where(m => m.Status == 0x90).Select(m => (int)m.Data1));
        Assert.Contains((0x93, 72, 90), sink.Sent.Select(m => ((int)m.Status, (int)m.Data1, (int)m.Data2)));
        Assert.Contains((0xB0, 123, 0), sink.Sent.Select(m => ((int)m.Status, (int)m.Data1, (int)m.Data2)));

        // A solo silences the rest until the guide joins it.
        mix.Channels[0].Solo = true;
        mix.SetGuide(true);
        mix.Channels[0].Volume = 50;
        seq.SetMix(mix, sink);
        Assert.Equal([50, 0, 0, 100], new[] { 0, 1, 2, 3 }.Select(sink.Volume));
    }

    [Fact]
    public void Mute_solo_and_the_guide_decide_what_is_heard()
    {
        var mix = new MidiSongSettings();
        Assert.True(mix.GuideOn);
        mix.Channels[5].Solo = true;
        Assert.False(mix.GuideOn);
        Assert.False(mix.IsAudible(0));

        mix.SetAudible(3, true);
        Assert.True(mix.GuideOn && mix.IsAudible(5));
        // Mute wins over solo.
        mix.SetAudible(5, false);
        Assert.False(mix.IsAudible(5));
        Assert.True(mix.IsAudible(3));

        mix.KeepOnly(ch => ch != 3);
        Assert.False(mix.GuideOn);
        Assert.All(new[] { 0, 5, 15 }, ch => Assert.True(mix.IsAudible(ch)));

        var on = mix.WithGuide(true);
        Assert.True(on.GuideOn);
        Assert.False(mix.GuideOn);
        Assert.False(on.WithGuideOf(mix).GuideOn);
    }

    [Fact]
    public void Settings_survive_json_and_old_transposes_become_octaves()
    {
        var defaults = MidiSongSettings.FromJson(null);
        Assert.Equal(16, defaults.Channels.Length);

        var s = new MidiSongSettings { MelodyChannel = 2, SoundFont = "a.sf2", CodePage = 1252 };
        s.Channels[4].Volume = 30;
        var back = MidiSongSettings.FromJson(s.ToJson());
        Assert.Equal((2, "a.sf2", 1252, 30), (back.MelodyChannel, back.SoundFont, back.CodePage, back.Channels[4].Volume));

        var copy = back.Clone();
        copy.Channels[4].Volume = 80;
        Assert.Equal(30, back.Channels[4].Volume);

        var legacy = "{\"Channels\":[" + string.Join(",", Enumerable.Range(0, 16)
            .Select(ch => ch switch { 1 => "{\"Transpose\":12}", 2 => "{\"Transpose\":-5}", 3 => "{\"Transpose\":-7}", _ => "{}" })) + "]}";
        var migrated = MidiSongSettings.FromJson(legacy);
        Assert.Equal([1, 0, -1], migrated.Channels[1..4].Select(c => c.Octave));
        Assert.DoesNotContain("Transpose", migrated.ToJson());
    }

    [Fact]
    public void The_metronome_clicks_each_beat_once_at_the_deck_tempo()
    {
        var grid = BeatGrid.From(MidiFile.Parse(Smf.Song()));
        Assert.Equal(9, grid.Count);

        var schedule = new MetronomeSchedule();
        var timing = new DeckTiming(10_000, 0, 2, false);
        var clicks = new List<Click>();
        schedule.Collect(grid, [], timing, 10_000, 10_600, clicks);
        // The second window overlaps the first: beat 1000 ms is not clicked twice.
        schedule.Collect(grid, [], timing, 10_500, 11_100, clicks);
        Assert.Equal(
            [new(10_000, true), new(10_250, false), new(10_500, false), new(10_750, false), new(11_000, true)],
            clicks);
        // The default sound is the GM metronome click, with the bell on the downbeat.
        Assert.Equal((33, 34), MetronomeSounds.Notes(default));
    }
}
