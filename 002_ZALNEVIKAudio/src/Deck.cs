/*
 * Plays one loaded track, audio file or MIDI song, into the mixer's float buffer. Load builds a
 * sample chain: a pitch and tempo stage for audio, or a MIDI reader driving either the deck's
 * FluidSynth or a system MIDI port, followed by channel and rate adaptation to the mix format.
 * Control calls from other threads change state under _sync, and Render, called by the mixer's
 * audio thread for each block, reads the same state under that lock to handle scheduled starts,
 * pre-roll before time zero, fades, ducking and the end of the track. A ContentClock maps mixer
 * frames to content time; a second lock, _synthSync, guards only the synthesizer.
 */
using System;
using System.IO;
using ZALNEVIK.Audio.Midi;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Mixing;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZALNEVIK.Audio;

/// <summary>
/// Macchina a cassette: carica un file, espone position/duration e pilota
/// play/pause/seek. Il mixer la chiama dal thread audio: i comandi
/// prendono il lock della voce e basta.
/// </summary>
public sealed class Deck : IDisposable
{
    private readonly int _mixRate;
    private readonly int _mixChannels;
    private WaveStream? _reader;
    private PitchShiftProvider? _pitch;
    private Midi.MidiReader? _midi;
    private Midi.FluidSynth? _synth;
    private ISampleProvider? _chain;
    private bool _playing;
    private bool _ended;
    private double _semitones;

    /// <summary>
    /// _envT runs from 0 to 1 over a fade, _envDt is its per-frame step (0 means no fade running),
    /// and _envStart and _envTarget are the gains at the two ends.
    /// </summary>
    private double _envT;
    private double _envDt;
    private bool _envEqualPower;
    private Action? _envDone;
    private readonly ContentClock _clock;
    /// <summary>
    /// Converts a mixer frame into wall-clock milliseconds; only passed on to the port MIDI device.
    /// </summary>
    private readonly Func<long, double> _frameToWallMs;
    private long _nextFrame;
    /// <summary>
    /// True once the frame position in _nextFrame is known, either from a scheduled start or from a
    /// rendered block; TryGetTiming reports false until then.
    /// </summary>
    private bool _timingValid;
    /// <summary>
    /// Time still to spend in silence before content time 0, set when seeking to a negative
    /// position.
    /// </summary>
    private double _preRollMs;
    /// <summary>
    /// Content position at which playback stops; 0 means play to the end of the track.
    /// </summary>
    private long _endMs;
    private readonly bool _offline;
    private bool _useMidiOutput;
    private readonly object _sync = new();
    /// <summary>
    /// Guards only _synth, so loading SoundFonts does not hold _sync, which Render needs.
    /// </summary>
    private readonly object _synthSync = new();
    private float[] _scratch = new float[4096];
    private double _tempo = 1.0;
    private float _gain = 1f;
    /// <summary>
    /// _volume, _gain, _norm, _duck and _envGain are multiplied per frame in Render; _duck follows
    /// _duckTarget gradually instead of jumping.
    /// </summary>
    private float _norm = 1f;
    private float _duck = 1f;
    private float _duckTarget = 1f;
    private float _volume = 1f;
    private float _envGain = 1f;
    private float _envStart = 1f;
    private float _envTarget = 1f;
    /// <summary>
    /// Mixer frame where a scheduled start begins; -1 means none pending, and a value of 0 or more
    /// also marks a count-in.
    /// </summary>
    private long _startAtFrame = -1;

    internal Deck(int index, int mixRate, int mixChannels, Func<long, double> frameToWallMs, bool offline = false)
    {
        _offline = offline;
        Index = index;
        _mixRate = mixRate;
        _mixChannels = mixChannels;
        _frameToWallMs = frameToWallMs;
        _clock = new ContentClock(mixRate);
    }

    /// <summary>Scrive su porta MIDI di sistema invece di FluidSynth (dal vivo).</summary>
    public bool UseMidiOutput
    {
        get => _useMidiOutput;
        // Offline decks never use the system port, so setting true has no effect on them.
        set => _useMidiOutput = value && !_offline;
    }
    public int Index { get; }
    public event EventHandler? Ended;
    public event EventHandler? FadeCompleted;
    public string? FilePath { get; private set; }
    public bool IsLoaded { get { lock (_sync) return _reader is not null; } }
    public bool IsPlaying { get { lock (_sync) return _playing; } }
    public long DurationMs { get { lock (_sync) return _reader is null ? 0 : (long)_reader.TotalTime.TotalMilliseconds; } }
    public long EndMs
    {
        get { lock (_sync) return _endMs; }
        set { lock (_sync) _endMs = Math.Max(0, value); }
    }

    public float Volume { get { lock (_sync) return _volume; } set { lock (_sync) _volume = Math.Clamp(value, 0f, 1f); } }
    public float EnvelopeGain { get { lock (_sync) return _envGain; } }
    public double PitchSemitones
    {
        get { lock (_sync) return _semitones; }
        set
        {
            lock (_sync)
            {
                _semitones = value;
                if (_pitch is not null) _pitch.Semitones = value;
                // MIDI transposes only by whole semitones, so the value is rounded, e.g. 2.6
                // becomes 3.
                if (_midi is not null) _midi.Transpose = (int)Math.Round(value);
            }
        }
    }
    public double Tempo
    {
        get { lock (_sync) return _tempo; }
        set
        {
            lock (_sync)
            {
                // Range 0.5 to 2.0; both the pitch stage and the MIDI reader get the clamped
                // value.
                _tempo = Math.Clamp(value, 0.5, 2.0);
                if (_pitch is not null)
                    _pitch.Tempo = _tempo;
                if (_midi is not null) _midi.Tempo = _tempo;
            }
        }
    }
    public float Gain { get { lock (_sync) return _gain; } set { lock (_sync) _gain = Math.Clamp(value, 0f, 4f); } }
    public float Normalization
    {
        get { lock (_sync) return _norm; }
        set { lock (_sync) _norm = Math.Clamp(value, 0f, 4f); }
    }
    public float Duck
    {
        get { lock (_sync) return _duckTarget; }
        // Setting changes only the target; Render moves the applied value towards it by 2 /
        // mixRate per frame.
        set { lock (_sync) _duckTarget = Math.Clamp(value, 0f, 1f); }
    }

    /// <summary>Impostazioni MIDI del brano caricato: SoundFont e mix.</summary>
    public void SetMidiMix(MidiSongSettings mix)
    {
        // The SoundFont is swapped under _synthSync and the mix applied under _sync, one lock
        // after the other, never both at once.
        if (!IsMidiLoaded) return;
        lock (_synthSync)
            if (_synth is { } synth)
                EnsureSoundFont(synth, MidiSynthOptions.Resolve(mix.SoundFont));
        lock (_sync) _midi?.SetMix(mix);
    }
    private bool IsMidiLoaded { get { lock (_sync) return _midi is not null; } }

    public BeatGrid? BeatGrid { get { lock (_sync) return _midi?.Grid; } }

    /// <summary>Frame, posizione e tempo in un'unica lettura, per le animazioni
    /// MIDI; false se il deck non suona o la temporizzazione non e' valida.</summary>
    public bool TryGetTiming(out long frame, out double contentMs,
        out double tempo, out bool countingIn)
    {
        lock (_sync)
        {
            // All values are read under one lock so frame, position and tempo belong to the same
            // rendered block.
            frame = _nextFrame;
            contentMs = _clock.ReadPositionExactMs;
            tempo = _tempo;
            countingIn = _startAtFrame >= 0;
            return _playing && _timingValid;
        }
    }

    public void MidiPanic()
    {
        lock (_sync) _midi?.Panic();
    }

    /// <summary>Applica le opzioni correnti al sintetizzatore attivo.</summary>
    public void RefreshMidiOptions()
    {
        lock (_synthSync)
            _synth?.Configure(MidiSynthOptions.Current);
    }

    /// <summary>Stato per canale (note, programma, banco, batteria); false per i brani non MIDI.</summary>
    public bool ReadMidiChannels(int[] noteOns, int[] programs, int[] banks, bool[] drums)
    {
        lock (_sync)
        {
            if (_midi is null) return false;
            _midi.ReadChannels(noteOns, programs, banks, drums);
            return true;
        }
    }

    public void Load(string path, long startMs = 0, MidiSongSettings? midi = null)
    {
        // The reader is created before taking _sync, so opening and parsing the file does not
        // stall Render on the audio thread.
        WaveStream reader = MidiFile.IsMidiPath(path)
            ? new MidiReader(path, MidiDevice(midi), _mixRate)
            : ArchiveAudioReader.Open(path);
        lock (_sync)
        {
            // The previous track is closed only once the new reader exists; if opening throws, the
            // loaded track stays as it was.
            CloseNoLock();
            _reader = reader;
            if (reader is MidiReader mr)
            {
                _midi = mr;
                // Current pitch and tempo carry over to the new track, while normalization, end
                // position and envelope are reset.
                mr.Transpose = (int)Math.Round(_semitones);
                mr.Tempo = _tempo;
                _chain = AdaptFormat(mr);
            }
            else
            {
                _pitch = new PitchShiftProvider((ISampleProvider)reader)
                {
                    Semitones = _semitones,
                    Tempo = _tempo,
                };
                _chain = AdaptFormat(_pitch);
            }
            FilePath = path;
            _playing = false;
            _ended = false;
            _envGain = _envTarget = 1f;
            _envDt = 0;
            _envDone = null;
            _norm = 1f;
            _endMs = 0;
            // clearAnchors true gives the new track a fresh clock history.
            SeekNoLock(startMs, clearAnchors: true);
            if (midi is not null) _midi?.SetMix(midi);
        }
    }

    public void Close()
    {
        lock (_sync) CloseNoLock();
    }

    public void Play() => Play(-1);

    /// <summary>
    /// Avvia alla posizione corrente; se <paramref name="startAtFrame"/> e'
    /// un frame del clock del mixer, il suono parte esattamente a quel frame.
    /// </summary>
    public void Play(long startAtFrame)
    {
        lock (_sync)
        {
            if (_reader is null) return;
            // A track that reached its end restarts from 0.
            if (_ended) SeekNoLock(0, clearAnchors: true);
            // A plain Play while already playing does nothing; a Play with a start frame
            // reschedules even while playing.
            if (_playing && startAtFrame < 0) return;
            _playing = true;
            _startAtFrame = startAtFrame;
            _nextFrame = startAtFrame;
            // Timing is valid at once only for a scheduled start, since _nextFrame is then a known
            // frame; otherwise it waits for the first rendered block.
            _timingValid = startAtFrame >= 0;
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            _playing = false;
            StopCountInNoLock();
            _midi?.Silence();
        }
    }

    /// <summary>Salta a <paramref name="ms"/> e interrompe un eventuale conto in.</summary>
    public void Seek(long ms)
    {
        lock (_sync)
        {
            if (_reader is null) return;
            // A pending count-in is cancelled, so after a seek during it the next Render plays at
            // once.
            if (_startAtFrame >= 0) StopCountInNoLock();
            // Clock anchors are kept while playing and cleared while stopped.
            SeekNoLock(ms, clearAnchors: !_playing);
        }
    }

    private void StopCountInNoLock()
    {
        _startAtFrame = -1;
        _timingValid = false;
    }

    /// <summary>Porta il guadagno a <paramref name="target"/> in <paramref name="durationMs"/>;
    /// alla fine segnala FadeCompleted e, se richiesto, mette in pausa.</summary>
    public void FadeTo(float target, int durationMs,
                       bool pauseWhenDone = false, bool equalPower = false)
    {
        lock (_sync)
        {
            target = Math.Clamp(target, 0f, 1f);
            // Fade length in mixer frames, at least 1; e.g. 500 ms at 48000 Hz gives 24000 frames
            // and a step of 1/24000 per frame.
            long frames = Math.Max(1, (long)durationMs * _mixRate / 1000);
            _envStart = _envGain;
            _envTarget = target;
            _envT = 0;
            // start==target: la dissolvenza si completa subito
            _envDt = target == _envGain ? 0 : 1.0 / frames;
            _envEqualPower = equalPower;
            // The callback runs when the envelope reaches the target; with pauseWhenDone it stops
            // playback and restores the envelope gain to 1 so the next Play is audible.
            _envDone = () =>
            {
                if (pauseWhenDone)
                    lock (_sync)
                    {
                        _playing = false;
                        _envGain = _envTarget = 1f;
                        _midi?.Silence();
                    }
                FadeCompleted?.Invoke(this, EventArgs.Empty);
            };
            // With no change to make, the callback runs now, inside _sync; the lambda's own lock
            // re-enters it since Monitor locks are reentrant, and FadeCompleted fires on the
            // calling thread.
            if (_envDt == 0) CompleteEnvelopeNoLock();
        }
    }

    public void SetEnvelopeGain(float gain)
    {
        lock (_sync)
        {
            // Jumps at once, cancelling any running fade and its callback, so FadeCompleted is not
            // raised for that fade.
            _envGain = _envTarget = Math.Clamp(gain, 0f, 1f);
            _envDt = 0;
            _envDone = null;
        }
    }

    public long ReadPositionMs { get { lock (_sync) return _clock.ReadPositionMs; } }

    public long ContentMsAt(long playedFrame) { lock (_sync) return _clock.ContentMsAt(playedFrame); }

    // ---- chiamato dal thread audio ----
    internal void Render(float[] mix, int count, long blockStartFrame)
    {
        // count is interleaved samples, so a block holds count / _mixChannels frames; callbacks
        // picked up under the lock are kept here and run after it is released.
        Action? done = null;
        bool ended = false;
        lock (_sync)
        {
            if (!_playing || _chain is null) return;
            int offset = 0;
            // start audio dopo il conto in: silenzio finche' il playhead non raggiunge lo start
            if (_startAtFrame >= 0)
            {
                // Example: a block starting at frame 1000 with 1024 stereo samples is 512 frames;
                // a start at frame 1200 gives 200 silent frames as offset, while a start at 1600
                // skips the block and keeps the schedule.
                long framesAhead = _startAtFrame - blockStartFrame;
                if (framesAhead >= count / _mixChannels) return;
                offset = (int)Math.Max(0, framesAhead);
                _startAtFrame = -1;
            }
            if (_preRollMs > 0)
            {
                int idle = count / _mixChannels - offset;
                // Pre-roll frames are shortened by tempo; e.g. 100 ms at 48000 Hz and tempo 1 is
                // 4800 frames, so a 512-frame block is all idle, advances the clock and removes
                // about 10.67 ms.
                int idleFrames = (int)Math.Min(idle, Math.Ceiling(_preRollMs * _mixRate / 1000.0 / _tempo));
                _clock.Advance(blockStartFrame + offset, idleFrames, _tempo);
                _preRollMs = Math.Max(0, _preRollMs - idleFrames * 1000.0 / _mixRate * _tempo);
                offset += idleFrames;
                _nextFrame = blockStartFrame + offset;
                _timingValid = true;
                if (idleFrames == idle) return;
            }
            int sampleCount = count - offset * _mixChannels;
            long frame = blockStartFrame + offset;
            if (_scratch.Length < sampleCount) _scratch = new float[sampleCount];
            if (_midi is not null)
            {
                _midi.BlockStartFrame = frame;
                // The MIDI reader gets the block's start frame and the combined gain as it stands
                // at the start of the block.
                _midi.OutputGain = _envGain * _volume * _gain * _norm * _duck;
            }
            int read = _chain.Read(_scratch, 0, sampleCount);
            // A partial frame at the end of the read is dropped so the loop below handles only
            // whole frames.
            read -= read % _mixChannels;
            int framesRead = read / _mixChannels;
            _clock.Advance(frame, framesRead, _tempo);
            _nextFrame = frame + framesRead;
            _timingValid = true;
            for (int fr = 0; fr < framesRead; fr++)
            {
                // Once _envT reaches 1 the target is set exactly and the callback is kept for
                // running after the lock.
                if (_envDt != 0)
                {
                    _envT += _envDt;
                    if (_envT >= 1.0)
                    {
                        _envGain = _envTarget;
                        _envDt = 0;
                        done = _envDone;
                        _envDone = null;
                    }
                    else
                    {
                        // In between, MixMath.Gain shapes the curve from start, target and
                        // progress, with the equal-power shape when requested.
                        _envGain = MixMath.Gain(_envStart, _envTarget, _envT, _envEqualPower);
                    }
                }
                // Il ducking percorre l'intera escursione in 0.5 s,
                // indipendente dalla durata del fade della voce.
                if (_duck != _duckTarget)
                {
                    float step = 2f / _mixRate;
                    _duck = _duck < _duckTarget
                        ? Math.Min(_duckTarget, _duck + step)
                        : Math.Max(_duckTarget, _duck - step);
                }
                // Example: volume 0.8, gain 1, normalization 1.25, envelope 1 and duck 1 give 1.0
                // overall.
                float gain = _envGain * _volume * _gain * _norm * _duck;
                int src = fr * _mixChannels;
                int dst = (offset + fr) * _mixChannels;
                // The deck adds into mix instead of overwriting it, so several decks sum in the
                // same buffer.
                for (int ch = 0; ch < _mixChannels; ch++)
                    mix[dst + ch] += _scratch[src + ch] * gain;
            }
            // A short read means the chain ran out of content; a nonzero _endMs also stops
            // playback once the clock passes it.
            if (read < sampleCount || (_endMs > 0 && _clock.ReadPositionMs >= _endMs))
            {
                _playing = false;
                _ended = true;
                ended = true;
                _midi?.Silence();
            }
        }
        // Fade callback first, then Ended, both outside _sync so handlers can call back into the
        // deck without the audio thread holding the lock.
        done?.Invoke();
        if (ended) Ended?.Invoke(this, EventArgs.Empty);
    }

    private void CompleteEnvelopeNoLock()
    {
        var done = _envDone;
        _envDone = null;
        _envGain = _envTarget;
        _envDt = 0;
        done?.Invoke();
    }

    private void SeekNoLock(long ms, bool clearAnchors)
    {
        if (_reader is null) return;
        long total = (long)_reader.TotalTime.TotalMilliseconds;
        // Negative times become pre-roll: e.g. -2000 sets 2000 ms of pre-roll, places the reader
        // at 0 and resets the clock to -2000. Positions past the end are clamped to the track
        // length.
        _preRollMs = Math.Max(0, -ms);
        ms = Math.Min(ms, Math.Max(0, total));
        _reader.CurrentTime = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        _pitch?.Reset();
        _ended = false;
        _clock.Reset(ms, clearAnchors);
    }

    private void CloseNoLock()
    {
        // The MIDI reader is silenced before the reader is disposed; the synthesizer itself stays
        // alive for the next load.
        _midi?.Silence();
        _reader?.Dispose();
        _reader = null;
        _pitch = null;
        _midi = null;
        _chain = null;
        FilePath = null;
        _playing = false;
        StopCountInNoLock();
        _clock.Clear();
    }

    private ISampleProvider AdaptFormat(ISampleProvider input)
    {
        ISampleProvider p = input;
        // Only 1-to-2 and 2-to-1 channel conversions are made; resampling to the mix rate follows
        // when the rates differ.
        if (p.WaveFormat.Channels == 1 && _mixChannels == 2)
            p = new MonoToStereoSampleProvider(p);
        else if (p.WaveFormat.Channels == 2 && _mixChannels == 1)
            p = new StereoToMonoSampleProvider(p);
        if (p.WaveFormat.SampleRate != _mixRate)
            p = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(p, _mixRate);
        return p;
    }

    /// <summary>
    /// The system port is used only when MIDI output is enabled and a port is currently set;
    /// otherwise the song plays through the deck's synthesizer.
    /// </summary>
    private IMidiDevice MidiDevice(MidiSongSettings? midi) =>
        UseMidiOutput
            && MidiPort.Current is { } port
                ? new PortDevice(port, _frameToWallMs, MidiSynthOptions.OutputDelayMs)
                : new SynthDevice(Synth(midi?.SoundFont));

    /// <summary>
    /// Sintetizzatore condiviso al rate del mix, configurato con le opzioni
    /// correnti e con il SoundFont del brano.
    /// </summary>
    private FluidSynth Synth(string? songSoundFont)
    {
        lock (_synthSync)
        {
            // One synthesizer per deck, created on the first MIDI load and reused; it is
            // reconfigured with the current options on every load.
            _synth ??= new FluidSynth(_mixRate, 256);
            _synth.Configure(MidiSynthOptions.Current);
            EnsureSoundFont(_synth, MidiSynthOptions.Resolve(songSoundFont));
            return _synth;
        }
    }

    private static void EnsureSoundFont(FluidSynth synth, string path)
    {
        // Path comparison ignores case; the same SoundFont is not reloaded.
        if (string.Equals(synth.SoundFontPath, path, StringComparison.OrdinalIgnoreCase))
            return;
        // If a song's own SoundFont cannot be read, the default is loaded instead; a failure
        // reading the default itself is not caught and propagates.
        try { synth.LoadSoundFont(path); }
        catch (InvalidDataException) when (path != MidiSynthOptions.DefaultSoundFont)
        {   // SoundFont illeggibile: si ripiega su quello predefinito
            if (synth.SoundFontPath != MidiSynthOptions.DefaultSoundFont)
                synth.LoadSoundFont(MidiSynthOptions.DefaultSoundFont);
        }
    }
    public void Dispose()
    {
        // Closing first releases the track; the synthesizer is disposed last, under its own lock.
        Close();
        lock (_synthSync)
        {
            _synth?.Dispose();
            _synth = null;
        }
    }
}
