namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Pitch correction in blocks of Step samples: the detector and note choice run once per block,
/// while the glide toward the wanted shift runs per sample.
/// </summary>
public sealed class AutoTune
{
    const int Step = 32;

    readonly int _rate;
    readonly PitchDetector _detector;
    PitchShifter _shifter;
    double _windowMs;

    AutoTuneSettings _s = new();
    int _songPitch;
    int _mask = 0xFFF;

    int _note = -1;              // note being tracked
    double _desired;             // semitones we want to sit at
    double _shift;               // the smoothed value we actually apply
    double _vibratoPhase;
    long _noteSamples;           // time spent on the current note
    long _silentSamples;
    bool _voiced;

    public double SungMidi { get; private set; } = double.NaN;
    public double TargetMidi { get; private set; } = double.NaN;

    public AutoTune(int sampleRate)
    {
        _rate = sampleRate;
        _detector = new PitchDetector(sampleRate);
        // Starts with the "any" voice window so a shifter exists before the first Set.
        var (_, _, window) = VoiceTypes.Range("any");
        _windowMs = window;
        _shifter = new PitchShifter(sampleRate, window);
    }

    /// <summary>Algorithmic delay, lets balance the dry path behind the processed one.</summary>
    public double LatencyMs => _shifter.LatencySamples * 1000d / _rate;

    public int SongPitch
    {
        get => _songPitch;
        set { _songPitch = value; UpdateMask(); }
    }

    public void Set(AutoTuneSettings s)
    {
        _s = s;
        var (min, max, window) = VoiceTypes.Range(s.Voice);
        _detector.SetRange(min, max);

        // a bass needs a long window to resolve, so we rebuild the shifter when this changes.
        if (window != _windowMs)
        {
            _windowMs = window;
            _shifter = new PitchShifter(_rate, window);
        }

        UpdateMask();
    }

    public void Reset()
    {
        _detector.Reset();
        _shifter.Reset();
        _note = -1;
        _desired = _shift = _s.Transpose;
        _voiced = false;
        SungMidi = TargetMidi = double.NaN;
    }

    /// <summary>In place. Transpose is applied even while nothing is voiced.</summary>
    public void Process(Span<float> x)
    {
        double vibratoStep = 2 * Math.PI * _s.VibratoHz / _rate;
        double vibratoDepth = _s.VibratoCents / 100d;

        for (int pos = 0; pos < x.Length; pos += Step)
        {
            var block = x.Slice(pos, Math.Min(Step, x.Length - pos));

            // A detector result only arrives on some blocks, so the note and wanted shift hold
            // between results.
            if (_detector.Process(block)) Update(_detector.Frequency);

            _noteSamples += block.Length;
            if (!_voiced)
            {
                _silentSamples += block.Length;
                // After 60 ms without voicing (2880 samples at 48 kHz) the target falls back to
                // the plain transpose and the tracked note is forgotten.
                if (_silentSamples > _rate * 0.06) { _desired = _s.Transpose; _note = -1; TargetMidi = double.NaN; }
            }

            // humanize widens the glide slightly once a note has settled in.
            double speed = _s.SpeedMs + (_voiced && _noteSamples > _rate * 0.15 ? _s.Humanize * 3 : 0);
            // Zero or negative speed gives a coefficient of zero, so the shift jumps straight to
            // the wanted value, which is a hard snap.
            double coefficient = speed <= 0 ? 0 : Math.Exp(-1000d / (speed * _rate));

            for (int i = 0; i < block.Length; i++)
            {
                // one pole low-pass, rising and falling with the same rate.
                _shift = coefficient * _shift + (1 - coefficient) * _desired;

                double shift = _shift;
                if (_voiced && vibratoDepth > 0)
                {
                    _vibratoPhase += vibratoStep;
                    if (_vibratoPhase > 2 * Math.PI) _vibratoPhase -= 2 * Math.PI;
                    shift += vibratoDepth * Math.Sin(_vibratoPhase);
                }

                ref float sample = ref block[i];
                // Semitones become a ratio, so a shift of 12 doubles the frequency and -12 halves
                // it.
                sample = _shifter.Process(sample, Math.Pow(2, shift / 12));
            }
        }
    }

    private void Update(double hz)
    {
        // A detected frequency of zero or below counts as unvoiced; the tracked note stays so
        // hysteresis still works once voicing returns.
        if (hz <= 0) { _voiced = false; SungMidi = double.NaN; return; }

        if (!_voiced) _silentSamples = 0;
        _voiced = true;

        // MIDI note from frequency, so with ReferenceHz 440, 220 Hz gives 57.
        double sungMidi = 69 + 12 * Math.Log2(hz / _s.ReferenceHz);
        SungMidi = sungMidi;

        // hysteresis keeps a note from hopping back and forth between two neighbours.
        int target = _note >= 0 && Scales.Contains(_mask, _note) && Math.Abs(sungMidi - _note) < 0.6
            ? _note
            : Scales.Nearest(sungMidi, _mask);

        // Restarting the note timer keeps humanize off until the new note has lasted 150 ms.
        if (target != _note) _noteSamples = 0;
        _note = target;

        // Amount is a percentage, so at 50 a singer 0.4 semitones flat is pulled up by only 0.2.
        _desired = (target - sungMidi) * _s.Amount / 100d + _s.Transpose;
        TargetMidi = target + _s.Transpose;
    }

    private void UpdateMask()
    {
        int mask = Scales.Mask(_s.Scale, _s.Key, _s.CustomNotes);
        // Following the song rotates the scale mask by the song's pitch, so the scale moves with a
        // key change.
        _mask = _s.FollowSong ? Scales.Rotate(mask, _songPitch) : mask;
    }
}
