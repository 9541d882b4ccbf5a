/*
 * Tests the audio effects and the music-theory helpers by running processors over synthetic tones
 * and impulses, then checking the output pitch, latency or level. Each effect test builds a
 * processor at the shared 48 kHz rate, applies its settings, then processes a buffer in place, so
 * the array that was fed in holds the output. Pitch is checked with a zero-crossing counter over
 * the settled half of the signal. The scale tests pin down the twelve-bit note masks that the
 * auto-tune and the harmonizer both depend on.
 */
using ZALNEVIK.Core.Effects;

namespace ZALNEVIK.Tests.Core;

public class EffectsTests
{
    /// <summary>
    /// Sample rate shared by every generated buffer, every processor constructor and the
    /// conversions between samples and milliseconds.
    /// </summary>
    const int Rate = 48000;

    /// <summary>
    /// Builds seconds × Rate samples of a sine with peak amp; for example, Sine(375, 1.5) gives
    /// 72000 samples.
    /// </summary>
    static float[] Sine(double hz, double seconds, double amp = 0.5) =>
        Enumerable.Range(0, (int)(seconds * Rate)).Select(i => (float)(amp * Math.Sin(2 * Math.PI * hz * i / Rate))).ToArray();

    /// <summary>Frequency from the rising zero crossings of the last half of the signal.</summary>
    static double MeasureHz(float[] x)
    {
        // Only the second half is scanned, so the time a processor needs to lock onto the pitch is
        // left out of the measurement.
        double first = -1, last = -1; int count = 0;
        for (int i = x.Length / 2 + 1; i < x.Length; i++)
        {
            float a = x[i - 1], b = x[i];
            // Keeps only rising crossings, where the previous sample is negative and the current
            // one is zero or above.
            if (a >= 0 || b < 0) continue;
            // Places the crossing between the two samples by linear interpolation; for a = -0.1
            // and b = 0.3 it lands at i - 1 + 0.25.
            last = i - 1 + a / (a - b);
            // The first crossing only sets the start, and each later crossing adds one whole
            // period between first and last.
            if (first < 0) first = last; else count++;
        }
        // Frequency is periods divided by their span in seconds; for example, 293 periods spanning
        // 35870 samples gives about 392 Hz.
        return count * Rate / (last - first);
    }

    static void InBlocks(float[] x, Action<Span<float>> process)
    {
        // Feeds the buffer in 480-sample blocks (10 ms at 48 kHz), with a shorter final block; the
        // processors work on each span in place.
        for (int pos = 0; pos < x.Length; pos += 480) process(x.AsSpan(pos, Math.Min(480, x.Length - pos)));
    }

    [Fact]
    public void AutoTune_pulls_a_detuned_tone_onto_the_scale()
    {
        // 375 Hz lies between F# and G; F# is not in C major, so it must land on G (392 Hz).
        var tune = new AutoTune(Rate);
        // Key 0 with "major" is the C major scale that the comment above assumes.
        tune.Set(new AutoTuneSettings { On = true, Scale = "major", Key = 0, SpeedMs = 0, FollowSong = false });
        tune.Reset();
        var x = Sine(375, 1.5);
        InBlocks(x, b => tune.Process(b));

        // MIDI note 67 is G above middle C, at 392 Hz.
        Assert.Equal(67, tune.TargetMidi);
        Assert.InRange(MeasureHz(x), 390, 394);
    }

    [Fact]
    public void AutoTune_latency_is_the_delay_of_the_dry_signal()
    {
        var tune = new AutoTune(Rate);
        tune.Set(new AutoTuneSettings { On = true, Voice = VoiceTypes.Bass });
        tune.Reset();
        // A 0.1 s buffer holding a single unit impulse at sample 0.
        var x = new float[Rate / 10];
        x[0] = 1;
        tune.Process(x);

        int peak = Array.IndexOf(x, x.Max());
        // The output peak must sit at the reported latency converted to samples; for example, 20
        // ms would put the peak at sample 960.
        Assert.Equal(Math.Round(tune.LatencyMs * Rate / 1000), peak);
    }

    [Fact]
    public void PitchDetector_finds_a_sines_frequency()
    {
        var detector = new PitchDetector(Rate);
        // Range gives three values; only the first two, the frequency bounds, are passed to the
        // detector.
        var (min, max, _) = VoiceTypes.Range(VoiceTypes.Tenor);
        detector.SetRange(min, max);
        var x = Sine(196, 0.3);
        int estimates = 0;
        // Feeds 32-sample hops; Process returns true only when it produces a new estimate, and 0.3
        // s is 450 hops.
        for (int pos = 0; pos < x.Length; pos += 32)
            if (detector.Process(x.AsSpan(pos, 32))) estimates++;

        Assert.InRange(estimates, 25, 35);          // about one every 10 ms
        Assert.InRange(detector.Frequency, 195.5, 196.5);

        // Another 0.1 s of zero-filled hops, which must drive the estimate to zero or below.
        for (int pos = 0; pos < Rate / 10; pos += 32) detector.Process(new float[32]);
        Assert.True(detector.Frequency <= 0);       // silence is unvoiced
    }

    [Fact]
    public void VoiceChanger_shifts_by_its_semitones()
    {
        var changer = new VoiceChanger(Rate);
        changer.Set(new VoiceChangerSettings { On = true, Semitones = 7 });
        var x = Sine(220, 1);
        InBlocks(x, changer.Process);

        // Seven semitones up from 220 Hz is 220 × 2^(7/12) ≈ 329.6 Hz, accepted within ±1.5 Hz.
        Assert.InRange(MeasureHz(x), 220 * Math.Pow(2, 7 / 12.0) - 1.5, 220 * Math.Pow(2, 7 / 12.0) + 1.5);
    }

    [Fact]
    public void Harmonizer_builds_its_voice_on_the_scale()
    {
        // Over A (220 Hz) a major third is C#, not in C major: the voice sings C (261.6 Hz).
        var harmonizer = new Harmonizer(Rate);
        // Level2 at 0 leaves the first voice as the only harmony, four semitones above the input
        // and held to the C major mask.
        harmonizer.Set(new HarmonizerSettings { On = true, Interval1 = 4, Level1 = 100, Pan1 = 0, Level2 = 0 },
            Scales.Mask("major", 0, 0), new AutoTuneSettings());
        var mono = Sine(220, 1);
        // The stereo output is interleaved, so it holds two floats for each mono sample.
        var stereo = new float[2 * mono.Length];
        harmonizer.Process(mono, stereo);

        // The even-indexed samples are the first channel of each interleaved pair.
        Assert.InRange(MeasureHz(stereo.Where((_, i) => i % 2 == 0).ToArray()), 260, 263.2);
    }

    [Fact]
    public void MasterChain_even_preset_keeps_a_loud_signal_down()
    {
        // The mix below duplicates every sample into a pair, matching the two channels given here.
        var chain = new MasterChain(Rate, 2);
        chain.Apply(MasterFxPresets.Find("even").Create());
        // A full-scale 100 Hz sine, duplicated into both channels.
        var mix = Sine(100, 1, 1).SelectMany(s => new[] { s, s }).ToArray();
        // One gain for each of the 480 sample pairs in a 960-float block.
        var gains = new float[480];
        for (int pos = 0; pos < mix.Length; pos += 960)
        {
            var block = mix.AsSpan(pos, 960);
            // Each block runs BeginBlock, then ComputeGains, then ApplyGains, in that order.
            chain.BeginBlock();
            Assert.True(chain.CompressorActive);
            chain.ComputeGains(block, gains);
            chain.ApplyGains(block, gains);
        }

        // Over the second half, the full-scale peak of 1.0 must come down to between 0.2 and 0.6,
        // which is about 14 to 4.4 dB of reduction.
        Assert.InRange(mix.Skip(mix.Length / 2).Max(), 0.2, 0.6);
        Assert.True(chain.ReductionDb > 6);
    }

    [Fact]
    public void MasterChain_bass_preset_lifts_the_lows_only()
    {
        var chain = new MasterChain(Rate, 1);
        chain.Apply(MasterFxPresets.Find("bass").Create());
        chain.BeginBlock();
        Assert.True(chain.EqActive);
        var low = Sine(63, 1, 0.1);
        var high = Sine(1000, 1, 0.1);
        chain.ProcessEq(low);
        // BeginBlock is called again before the second, unrelated signal goes through the same EQ.
        chain.BeginBlock();
        chain.ProcessEq(high);

        // A 0.1 peak raised to 0.15–0.25 is a gain of roughly +3.5 to +8 dB.
        Assert.InRange(low.Skip(Rate / 2).Max(), 0.15, 0.25);   // about +5 dB
        Assert.InRange(high.Skip(Rate / 2).Max(), 0.09, 0.11);  // flat at 1 kHz
    }

    /// <summary>
    /// Bit n of a mask stands for the pitch class n semitones above C, so C major sets bits 0, 2,
    /// 4, 5, 7, 9 and 11. Custom notes above bit 11 are dropped, and an empty or unknown scale
    /// gives all twelve notes.
    /// </summary>
    [Theory]
    [InlineData("chromatic", 5, 0, 0xFFF)]
    [InlineData("major", 0, 0, 0b1010_1011_0101)]
    [InlineData("minor", 9, 0, 0b1010_1011_0101)]     // A minor has C major's notes
    [InlineData("major", 2, 0, 0b1010_1101_0110)]     // D major: D E F# G A B C#
    [InlineData("custom", 0, 0x1091, 0x091)]
    [InlineData("custom", 0, 0, 0xFFF)]               // no notes: chromatic
    [InlineData("nonsense", 3, 0, 0xFFF)]
    public void Scales_Mask(string scale, int key, int custom, int expected) =>
        Assert.Equal(expected, Scales.Mask(scale, key, custom));

    [Fact]
    public void Scales_Rotate_follows_a_key_change() =>
        Assert.Equal(Scales.Mask("major", 10, 0), Scales.Rotate(Scales.Mask("major", 0, 0), -2));

    /// <summary>
    /// 66 is F#, halfway between F (65) and G (67) in C major. 71.6 is nearer to the next octave's
    /// C (72) than to B (71).
    /// </summary>
    [Theory]
    [InlineData(66.2, 67)]
    [InlineData(65.8, 65)]
    [InlineData(66.0, 65)]      // exact tie: the lower note
    [InlineData(70.7, 71)]
    [InlineData(71.6, 72)]      // across the octave
    public void Scales_Nearest_in_C_major(double midi, int expected) =>
        Assert.Equal(expected, Scales.Nearest(midi, Scales.Mask("major", 0, 0)));

    [Fact]
    public void Scales_Nearest_chromatic_rounds() =>
        Assert.Equal(66, Scales.Nearest(66.4, 0xFFF));

    /// <summary>
    /// An out-of-scale target moves to the neighbouring scale note on the lead's side, unless that
    /// note is the lead itself. In pentatonic major, F (65) over E (64) cannot drop onto E, so it
    /// rises to G (67).
    /// </summary>
    [Theory]
    [InlineData("major", 64, 60, 64)]                 // in the scale: unchanged
    [InlineData("major", 61, 57, 60)]                 // C# over A: down to C
    [InlineData("major", 56, 60, 57)]                 // G# under C: up to A
    [InlineData("pentatonic-major", 65, 64, 67)]      // toward the lead is the lead itself: away
    public void Scales_Harmony(string scale, int target, int lead, int expected) =>
        Assert.Equal(expected, Scales.Harmony(target, lead, Scales.Mask(scale, 0, 0)));

    [Fact]
    public void VoiceFxSettings_Normalize_pulls_values_into_range()
    {
        // Changer is nulled so the test can check that Normalize rebuilds it with no character.
        var s = new VoiceFxSettings { Changer = null! };
        s.AutoTune.Key = -1;
        s.AutoTune.Scale = "bogus";
        s.AutoTune.CustomNotes = 0x1FFF;
        s.AutoTune.ReferenceHz = double.NaN;
        s.AutoTune.Transpose = 30;
        s.AutoTune.Voice = "robot";
        s.Echo.TimeMs = double.PositiveInfinity;
        s.Normalize();

        // Key -1 wraps to 11, CustomNotes keeps only its low twelve bits, Transpose is clamped to
        // 12, and non-finite numbers fall back to the values asserted here.
        Assert.Equal(11, s.AutoTune.Key);
        Assert.Equal("chromatic", s.AutoTune.Scale);
        Assert.Equal(0xFFF, s.AutoTune.CustomNotes);
        Assert.Equal(430, s.AutoTune.ReferenceHz);
        Assert.Equal(12, s.AutoTune.Transpose);
        Assert.Equal(VoiceTypes.Any, s.AutoTune.Voice);
        Assert.Equal(40, s.Echo.TimeMs);
        Assert.Equal(VoiceCharacters.None, s.Changer.Character);
        // Normalize returns the settings themselves, and normalizing an already normalized clone
        // must change nothing.
        Assert.True(s.SameAs(s.Clone().Normalize()));
    }
}
