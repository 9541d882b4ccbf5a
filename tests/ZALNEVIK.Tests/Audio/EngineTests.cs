/*
 * Drives an offline AudioEngine by hand, pulling fixed 10 ms stereo blocks through Render, and
 * checks what the decks put on the mixed bus. It covers pitch and tempo shifts, crossfades, MIDI
 * synthesis, the master limiter, negative start offsets and fades that have nothing to do. Each
 * test loads tones generated by AudioFiles into one or both decks, sets deck properties, renders,
 * and measures the interleaved output with the zero-crossing frequency estimate and the last-sound
 * position. The engine is created per test and disposed by using, so no deck state carries from
 * one test to the next.
 */
using Xunit;
using ZALNEVIK.Audio;
using ZALNEVIK.Audio.Midi;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.Tests.Audio;

public class EngineTests
{
    /// <summary>
    /// Shared by the generated tones and the engine; Rate / 100 frames make one 10 ms block, 480
    /// frames here.
    /// </summary>
    const int Rate = 48000;

    /// <summary>Renders blocks of 10 ms until <paramref name="ms"/> or until the deck stops; all the output.</summary>
    static float[] Render(AudioEngine engine, long ms, Deck? until = null)
    {
        var all = new List<float>();
        // Interleaved stereo, so 480 frames take 960 floats; the one buffer is reused for every
        // block and copied into the list each time.
        var block = new float[Rate / 100 * 2];
        // The stop check runs before each block, so at most one block past the deck's end is
        // rendered, and an ms that is not a multiple of 10 rounds up: 5 ms still renders one
        // block, 3000 ms renders 300.
        for (long t = 0; t < ms && (until is null || until.IsPlaying); t += 10)
        {
            engine.Render(block, Rate / 100);
            all.AddRange(block);
        }
        return all.ToArray();
    }

    /// <summary>
    /// Counts rising zero crossings on the left channel only (even indexes) and divides by the
    /// span's length in seconds: 96000 floats are 48000 frames, one second, so 880 crossings read
    /// as 880 Hz.
    /// </summary>
    static double Frequency(ReadOnlySpan<float> stereo)
    {
        int crossings = 0;
        for (int i = 2; i < stereo.Length; i += 2)
            if (stereo[i - 2] < 0 && stereo[i] >= 0) crossings++;
        return crossings / (stereo.Length / 2.0 / Rate);
    }

    /// <summary>
    /// Index in floats, not frames, of the last sample above 0.01 in magnitude, or -1 when
    /// everything is quiet; callers divide by 2 and by Rate to get seconds.
    /// </summary>
    static int LastSound(float[] stereo) => Array.FindLastIndex(stereo, v => Math.Abs(v) > 0.01f);

    [Fact]
    public void OfflineEngineRendersAWavAtTheDecksPitchAndTempo()
    {
        var wav = AudioFiles.Wav(AudioFiles.Dir(), "tone.wav", AudioFiles.Tone(Rate, 2, 2000, 440, 0.5f));
        using var engine = AudioEngine.CreateOffline(Rate);
        var deck = engine.DeckA;
        deck.Load(wav);
        deck.PitchSemitones = 12;
        deck.Tempo = 1.25;
        deck.Play();

        var output = Render(engine, 3000, deck);

        // Two seconds of song at 1.25 last 1.6 s, an octave up.
        Assert.InRange(LastSound(output) / 2.0 / Rate, 1.55, 1.65);
        // Rate / 2 * 2 floats is half a second in, and Rate * 2 floats is one second long, so the
        // measurement stays clear of both ends of the sound.
        Assert.InRange(Frequency(output.AsSpan(Rate / 2 * 2, Rate * 2)), 870, 890);
        Assert.False(deck.IsPlaying);
        // AudibleMs reports song time, not wall time: at the end it stands near the two seconds of
        // source, not the 1.6 s they took to play.
        Assert.InRange(engine.AudibleMs(deck), 1950, 2010);
    }

    [Fact]
    public void FadeAndEqualPowerCrossfadeBetweenTwoDecks()
    {
        var dir = AudioFiles.Dir();
        using var engine = AudioEngine.CreateOffline(Rate);
        var (outgoing, incoming) = (engine.DeckA, engine.DeckB);
        outgoing.Load(AudioFiles.Wav(dir, "a.wav", AudioFiles.Tone(Rate, 2, 3000, 440, 0.3f)));
        incoming.Load(AudioFiles.Wav(dir, "b.wav", AudioFiles.Tone(Rate, 2, 3000, 660, 0.3f)));
        int completed = 0;
        outgoing.FadeCompleted += (_, _) => completed++;
        incoming.FadeCompleted += (_, _) => completed++;
        outgoing.Play();
        // The incoming deck starts silent so that its fade rises from zero.
        incoming.SetEnvelopeGain(0);
        incoming.Play();
        // With equal power both gains sit near 0.707 halfway through rather than 0.5, the curve
        // MixingTests checks on MixMath.Gain.
        outgoing.FadeTo(0, 500, pauseWhenDone: true, equalPower: true);
        incoming.FadeTo(1, 500, pauseWhenDone: false, equalPower: true);

        // 250 ms is half of each 500 ms fade.
        Render(engine, 250);
        Assert.InRange(outgoing.EnvelopeGain, 0.69f, 0.72f);
        Assert.InRange(incoming.EnvelopeGain, 0.69f, 0.72f);

        // 300 ms more passes the 500 ms mark, so both fades have ended and each FadeCompleted has
        // fired once.
        Render(engine, 300);
        Assert.Equal(2, completed);
        Assert.False(outgoing.IsPlaying);
        // The paused deck is back at full gain for its next play; only the incoming one sounds.
        Assert.Equal(1f, outgoing.EnvelopeGain);
        // 660 Hz is the incoming deck's tone.
        Assert.InRange(Frequency(Render(engine, 500)), 650, 670);
    }

    [Fact]
    public void MidiFileThroughFluidSynthGivesSound()
    {
        // Set before the engine is created and the MIDI file is loaded, so the synth uses the test
        // SoundFont.
        MidiSynthOptions.Apply(new AppSettings { MidiSoundFont = AudioFiles.SoundFont });
        using var engine = AudioEngine.CreateOffline(Rate);
        var deck = engine.DeckA;
        deck.Load(AudioFiles.Midi(AudioFiles.Dir()));
        deck.Play();

        var output = Render(engine, 400);

        Assert.True(output.Max(Math.Abs) > 0.01f);
        int[] notes = new int[16], programs = new int[16], banks = new int[16];
        Assert.True(deck.ReadMidiChannels(notes, programs, banks, new bool[16]));
        Assert.Equal(1, notes[0]);
    }

    [Fact]
    public void MasterLimiterKeepsALoudMixUnderItsCeiling()
    {
        var wav = AudioFiles.Wav(AudioFiles.Dir(), "loud.wav", AudioFiles.Tone(Rate, 2, 1000, 100, 1f));
        using var engine = AudioEngine.CreateOffline(Rate);
        // Both decks play the full-scale tone at gain 4, so their sum is far above 1 before the
        // limiter.
        foreach (var deck in engine.Decks)
        {
            deck.Load(wav);
            deck.Gain = 4;
            deck.Play();
        }

        var output = Render(engine, 800);

        // The upper bound is just over the 0.9661 ceiling that MixingTests gives PeakLimiter.
        Assert.InRange(output.Max(Math.Abs), 0.9f, 0.96611f);
    }

    [Fact]
    public void ANegativeStartIsSilentLeadIn()
    {
        var wav = AudioFiles.Wav(AudioFiles.Dir(), "tone.wav", AudioFiles.Tone(Rate, 2, 1000, 440, 0.5f));
        using var engine = AudioEngine.CreateOffline(Rate);
        // A startMs of -500 puts half a second of silence before the song's first sample.
        engine.DeckA.Load(wav, startMs: -500);
        engine.DeckA.Play();

        Assert.All(Render(engine, 400), v => Assert.Equal(0f, v));
        // After 400 ms of lead-in the position reads about -100 ms, still that far before the
        // song's start.
        Assert.InRange(engine.AudibleMs(engine.DeckA), -110, -90);
        // The next 200 ms crosses zero, so the 0.5 tone is heard.
        Assert.True(Render(engine, 200).Max(Math.Abs) > 0.4f);
    }

    [Fact]
    public void AFadeWithNothingToChangeCompletesAtOnce()
    {
        var wav = AudioFiles.Wav(AudioFiles.Dir(), "tone.wav", AudioFiles.Tone(Rate, 2, 1000, 440, 0.5f));
        using var engine = AudioEngine.CreateOffline(Rate);
        var deck = engine.DeckA;
        deck.Load(wav);
        deck.Play();
        bool completed = false;
        deck.FadeCompleted += (_, _) => completed = true;

        // The deck is already at gain 1, so the fade completes inside FadeTo itself, firing the
        // event and pausing before any block is rendered.
        deck.FadeTo(1, 1000, pauseWhenDone: true);

        Assert.True(completed);
        Assert.False(deck.IsPlaying);
    }
}
