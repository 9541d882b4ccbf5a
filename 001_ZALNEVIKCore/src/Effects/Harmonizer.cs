namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Two extra voices at fixed intervals above the lead, panned either side of it.
/// </summary>
/// <remarks>
/// With follow scale on, the sung pitch is snapped to the nearest note of the scale and each
/// voice is placed by <see cref="Scales.Harmony"/> relative to that note. The harmonizer keeps
/// its own pitch detector.
/// </remarks>
public sealed class Harmonizer
{
    readonly int _rate;
    readonly PitchDetector _detector;
    readonly Voice[] _voices;
    HarmonizerSettings _s = new();
    int _mask = 0xFFF;
    double _reference = 440;

    public Harmonizer(int sampleRate)
    {
        _rate = sampleRate;
        _detector = new PitchDetector(sampleRate);
        _voices = [new Voice(sampleRate), new Voice(sampleRate)];
    }

    /// <summary>
    /// The mask comes from outside, so the harmony follows the same scale the caller built, and
    /// reference and voice range come from the tuning settings.
    /// </summary>
    public void Set(HarmonizerSettings s, int mask, AutoTuneSettings tune)
    {
        _s = s;
        _mask = mask;
        _reference = tune.ReferenceHz;

        var (min, max, _) = VoiceTypes.Range(tune.Voice);
        _detector.SetRange(min, max);

        // a voice at zero level is skipped entirely, its pitch shifter does not run.
        _voices[0].Set(s.Interval1, s.Level1, s.Pan1);
        _voices[1].Set(s.Interval2, s.Level2, s.Pan2);
    }

    public void Reset()
    {
        _detector.Reset();
        foreach (var v in _voices) v.Reset();
    }

    public void Process(ReadOnlySpan<float> mono, Span<float> stereo)
    {
        // Per-sample coefficient for a 15 ms one pole glide.
        double glide = Math.Exp(-1000d / (15 * _rate)); // 15ms glide between intervals

        // Blocks of 32 match the detector step used by AutoTune.
        for (int pos = 0; pos < mono.Length; pos += 32)
        {
            var block = mono.Slice(pos, Math.Min(32, mono.Length - pos));

            // Without a fresh voiced result the voices keep their last targets.
            if (_s.FollowScale && _detector.Process(block) && _detector.Frequency > 0)
            {
                double sungMidi = 69 + 12 * Math.Log2(_detector.Frequency / _reference);

                // the harmony is built on the scale note nearest to what is sung.
                int lead = Scales.Nearest(sungMidi, _mask);
                foreach (var v in _voices)
                    if (v.Gain > 0)
                        v.Target = Scales.Harmony(lead + v.Interval, lead, _mask) - sungMidi;
            }

            foreach (var v in _voices)
            {
                if (v.Gain <= 0) continue;
                // Without follow scale the shift is the plain interval in semitones, whatever is
                // sung.
                if (!_s.FollowScale) v.Target = v.Interval;

                for (int i = 0; i < block.Length; i++)
                {
                    // Each voice glides toward its target rather than jumping when the lead
                    // changes note.
                    v.Semitones = glide * v.Semitones + (1 - glide) * v.Target;
                    float sample = v.Shifter.Process(block[i], Math.Pow(2, v.Semitones / 12));

                    stereo[2 * (pos + i)] += sample * v.Left;
                    stereo[2 * (pos + i) + 1] += sample * v.Right;
                }
            }
        }
    }

    private sealed class Voice
    {
        public readonly PitchShifter Shifter;
        public int Interval;
        public double Target;
        public double Semitones;
        public float Gain;
        public float Left, Right;

        public Voice(int rate) { Shifter = new PitchShifter(rate, 25); }

        public void Set(int interval, double level, double pan)
        {
            // A new interval jumps straight there instead of gliding from the old one.
            if (interval != Interval) Target = Semitones = interval;
            Interval = interval;

            Gain = (float)(level / 100);
            // Pan -100..100 maps to 0..pi/2, constant power, with both gains scaled by level.
            double angle = (pan / 100 + 1) * Math.PI / 4;
            Left = Gain * (float)Math.Cos(angle);
            Right = Gain * (float)Math.Sin(angle);
        }

        public void Reset() { Shifter.Reset(); Target = Semitones = Interval; }
    }
}
