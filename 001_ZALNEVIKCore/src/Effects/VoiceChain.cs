using System;
using System.Threading;

namespace ZALNEVIK.Core.Effects;

/// <summary>
/// The singer's microphone through the voice effects, in the order of
/// <see cref="VoiceFxSettings"/>: gate, tone, compressor, de-esser, auto-tune and voice changer on
/// the mono voice; then the voice goes to both sides and harmonizer, doubler, chorus, echo and
/// reverb add their own signal. The capture thread owns the state; settings, levels and the
/// song's pitch are handed over from any thread and taken at the next block, like
/// <see cref="MasterChain"/>.
/// </summary>
public sealed class VoiceChain
{
    readonly int _rate;
    readonly NoiseGate _gate;
    readonly Biquad _lowCut = new(), _low = new(), _mid = new(), _high = new();
    readonly Compressor _compressor;
    readonly DeEsser _deEsser;
    readonly AutoTune _autoTune;
    readonly VoiceChanger _changer;
    readonly Harmonizer _harmonizer;
    readonly Doubler _doubler;
    readonly Chorus _chorus;
    readonly Echo _echo;
    readonly Reverb _reverb;

    VoiceFxSettings _s = new();
    VoiceFxSettings? _pending;
    volatile bool _bypass;
    volatile int _songPitch;
    int _appliedPitch;
    float _inputGain = 1f, _volume = 1f;
    float[] _voice = [];

    public VoiceChain(int sampleRate)
    {
        _rate = sampleRate;
        _gate = new NoiseGate(sampleRate);
        _compressor = new Compressor(sampleRate);
        _deEsser = new DeEsser(sampleRate);
        _autoTune = new AutoTune(sampleRate);
        _changer = new VoiceChanger(sampleRate);
        _harmonizer = new Harmonizer(sampleRate);
        _doubler = new Doubler(sampleRate);
        _chorus = new Chorus(sampleRate);
        _echo = new Echo(sampleRate);
        _reverb = new Reverb(sampleRate);
        Set(_s, _s);
    }

    /// <summary>What the last block measured, for the meters of the effects window.</summary>
    public VoiceMeters Meters { get; } = new();

    /// <summary>Effects off: the voice passes with its levels only.</summary>
    public bool Bypass { get => _bypass; set => _bypass = value; }

    /// <summary>Publishes the settings; the chain takes them at its next block.</summary>
    public void Apply(VoiceFxSettings settings) => Volatile.Write(ref _pending, settings);

    /// <summary>Gain on the microphone before the effects and volume of the processed voice, in dB.</summary>
    public void SetLevels(double inputGainDb, double volumeDb)
    {
        Volatile.Write(ref _inputGain, Dsp.DbToGain(inputGainDb));
        Volatile.Write(ref _volume, Dsp.DbToGain(volumeDb));
    }

    /// <summary>The song's transposition in semitones: auto-tune and harmony follow its scale.</summary>
    public int SongPitch { get => _songPitch; set => _songPitch = value; }

    /// <summary>Delay of the voice through the chain: the pitch stages that are on.</summary>
    public double LatencyMs
    {
        get
        {
            var s = Volatile.Read(ref _s);
            return (s.AutoTune.On ? _autoTune.LatencyMs : 0) + (s.Changer.On ? _changer.LatencyMs : 0);
        }
    }

    /// <summary>One block: <paramref name="mono"/> in, 2 × frames interleaved in <paramref name="stereo"/>.</summary>
    public void Process(ReadOnlySpan<float> mono, Span<float> stereo)
    {
        if (Interlocked.Exchange(ref _pending, null) is { } pending) Set(pending, _s);
        if (_songPitch != _appliedPitch)
        {
            _appliedPitch = _songPitch;
            _autoTune.SongPitch = _appliedPitch;
            _harmonizer.Set(_s.Harmonizer, Mask(_s.AutoTune), _s.AutoTune);
        }

        int n = mono.Length;
        if (_voice.Length < n) _voice = new float[n];
        var x = _voice.AsSpan(0, n);
        float inputGain = Volatile.Read(ref _inputGain);
        float inPeak = 0;
        for (int i = 0; i < n; i++)
        {
            x[i] = mono[i] * inputGain;
            inPeak = Math.Max(inPeak, Math.Abs(x[i]));
        }
        stereo = stereo[..(2 * n)];
        stereo.Clear();

        var s = _s;
        bool on = !_bypass;
        if (on)
        {
            if (s.Gate.On) _gate.Process(x);
            if (s.Eq.On)
            {
                _lowCut.Process(x);
                _low.Process(x);
                _mid.Process(x);
                _high.Process(x);
            }
            if (s.Compressor.On) _compressor.Process(x);
            if (s.DeEsser.On) _deEsser.Process(x);
            if (s.AutoTune.On) _autoTune.Process(x);
            if (s.Changer.On) _changer.Process(x);
            if (s.Harmonizer.On) _harmonizer.Process(x, stereo);
            if (s.Doubler.On) _doubler.Process(x, stereo);
        }
        // Chorus, echo and reverb are told when they are off, so they clear their tails on return.
        _chorus.Process(x, stereo, on && s.Chorus.On);
        _echo.Process(x, stereo, on && s.Echo.On);
        _reverb.Process(x, stereo, on && s.Reverb.On);

        // The voice itself on both sides, under the wet signals, then the volume.
        float volume = Volatile.Read(ref _volume);
        float outPeak = 0;
        for (int i = 0; i < n; i++)
        {
            float l = (stereo[2 * i] + x[i]) * volume, r = (stereo[2 * i + 1] + x[i]) * volume;
            stereo[2 * i] = l;
            stereo[2 * i + 1] = r;
            outPeak = Math.Max(outPeak, Math.Max(Math.Abs(l), Math.Abs(r)));
        }

        Meters.InputPeak = inPeak;
        Meters.OutputPeak = outPeak;
        Meters.GateOpen = !on || !s.Gate.On || _gate.IsOpen;
        Meters.ReductionDb = on && s.Compressor.On ? _compressor.ReductionDb : 0;
        Meters.SungMidi = on && s.AutoTune.On ? _autoTune.SungMidi : double.NaN;
        Meters.TargetMidi = on && s.AutoTune.On ? _autoTune.TargetMidi : double.NaN;
    }

    void Set(VoiceFxSettings s, VoiceFxSettings old)
    {
        _gate.Set(s.Gate);
        _lowCut.HighPass(_rate, s.Eq.LowCutHz);
        _low.LowShelf(_rate, 200, s.Eq.LowDb);
        _mid.Peak(_rate, s.Eq.MidHz, 1, s.Eq.MidDb);
        _high.HighShelf(_rate, 6000, s.Eq.HighDb);
        _compressor.Set(s.Compressor);
        _deEsser.Set(s.DeEsser);
        _autoTune.Set(s.AutoTune);
        _changer.Set(s.Changer);
        _harmonizer.Set(s.Harmonizer, Mask(s.AutoTune), s.AutoTune);
        _doubler.Set(s.Doubler);
        _chorus.Set(s.Chorus);
        _echo.Set(s.Echo);
        _reverb.Set(s.Reverb);
        // The pitch stages start clean when they come on, not from what they held before.
        if (s.AutoTune.On && !old.AutoTune.On) _autoTune.Reset();
        if (s.Changer.On && !old.Changer.On) _changer.Reset();
        if (s.Harmonizer.On && !old.Harmonizer.On) _harmonizer.Reset();
        if (s.Doubler.On && !old.Doubler.On) _doubler.Reset();
        Volatile.Write(ref _s, s);
    }

    /// <summary>The scale the harmony follows: auto-tune's, moved with the song when it follows it.</summary>
    int Mask(AutoTuneSettings t)
    {
        int mask = Scales.Mask(t.Scale, t.Key, t.CustomNotes);
        return t.FollowSong ? Scales.Rotate(mask, _appliedPitch) : mask;
    }
}

/// <summary>The voice chain's meters, written by the capture thread once a block.</summary>
public sealed class VoiceMeters
{
    /// <summary>Loudest sample of the microphone after the input gain, 0..1.</summary>
    public float InputPeak { get; internal set; }
    /// <summary>Loudest sample of the processed voice.</summary>
    public float OutputPeak { get; internal set; }
    public bool GateOpen { get; internal set; }
    /// <summary>The compressor's gain reduction, dB.</summary>
    public float ReductionDb { get; internal set; }
    /// <summary>The note auto-tune hears and the one it sings to, as MIDI numbers; NaN when unvoiced or off.</summary>
    public double SungMidi { get; internal set; } = double.NaN;
    public double TargetMidi { get; internal set; } = double.NaN;
}
