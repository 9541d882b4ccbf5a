using System;
using System.Threading;
using ZALNEVIK.Audio.Midi;
using ZALNEVIK.Core.Effects;
using ZALNEVIK.Core.Mixing;
using NAudio.Wave;

namespace ZALNEVIK.Audio;

/// <summary>
/// Il mix di tutti i deck. Gira sul thread audio (render):
/// niente lock, niente allocazioni in regime stazionario.
/// </summary>
public sealed class MasterBus : ISampleProvider
{
    private readonly Deck[] _decks;
    private readonly PeakLimiter _limiter;
    private readonly PeakLimiter _tapLimiter;

    private float[] _mix = new float[4096];
    private float[] _gains = [];
    private float[] _tap = [];
    private float[] _voice = [];
    private long _framesRendered;

    internal volatile MidiKeyboard Keyboard;
    internal volatile VoiceProcessor Voice;

    /// <summary>
    /// L'uscita con volume, voce e limiter, ma senza compressore ed
    /// equalizzatore del master.
    /// </summary>
    public event Action<float[], int> BlockRendered;

    /// <summary>
    /// La somma dei deck e della tastiera MIDI, prima di volume ed effetti del master.
    /// </summary>
    public event Action<float[], int> BlockMixed;

    /// <summary>
    /// Il mix dopo il volume, prima di compressore, voce, equalizzatore e limiter.
    /// </summary>
    public event Action<float[], int> BlockBeforeVoice;

    public WaveFormat WaveFormat { get; }

    /// <summary>
    /// La catena del master: compressore ed equalizzatore. Il limiter di uscita
    /// resta comunque come ultima parola.
    /// </summary>
    public MasterChain Effects { get; }

    private float _volume = 1f;
    /// <summary>Volume di uscita 0..1.</summary>
    public float Volume { get => Volatile.Read(ref _volume); set => Volatile.Write(ref _volume, Math.Clamp(value, 0f, 1f)); }

    /// <summary>Frame renderizzati finora: l'orologio comune del mix.</summary>
    public long FramesRendered => Interlocked.Read(ref _framesRendered);

    internal MasterBus(WaveFormat format, Deck[] decks)
    {
        WaveFormat = format;
        _decks = decks;
        _limiter = new PeakLimiter(format.SampleRate, ceiling: 0.9661f, releaseMs: 150);
        _tapLimiter = new PeakLimiter(format.SampleRate, ceiling: 0.9661f, releaseMs: 150);
        Effects = new MasterChain(format.SampleRate, format.Channels);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int channels = WaveFormat.Channels;
        // Drop any trailing partial frame so every frame holds all channels; the returned count is
        // always a whole number of frames.
        count -= count % channels;
        // The mix buffer only grows, so after the first large block the render path stops
        // allocating.
        if (_mix.Length < count)
        {
            _mix = new float[count];
        }

        // Decks and the keyboard add into _mix, so it has to start from silence each block.
        Array.Clear(_mix, 0, count);

        // Tutti i deck ricevono lo stesso frame di partenza.
        long playFrame = Interlocked.Read(ref _framesRendered);
        foreach (Deck deck in _decks)
        {
            deck.Render(_mix, count, playFrame);
        }

        Keyboard?.Render(_mix, count);

        BlockMixed?.Invoke(_mix, count);

        // One frame is one sample per channel; the compressor gain and the clock both step per
        // frame.
        int frames = count / channels;
        MasterChain fx = Effects;
        // Read the active flags once per block so the whole block follows a single choice even if
        // the settings change meanwhile.
        fx.BeginBlock();
        bool comp = fx.CompressorActive;
        bool eq = fx.EqActive;

        if (comp)
        {
            if (_gains.Length < frames)
            {
                _gains = new float[frames];
            }

            // Gains are worked out from the mix before the volume, so the compressor reacts to the
            // summed level and not to the fader.
            fx.ComputeGains(_mix.AsSpan(0, count), _gains.AsSpan(0, frames));
        }

        float vol = Volume;
        for (int i = 0; i < count; i++)
        {
            _mix[i] *= vol;
        }

        BlockBeforeVoice?.Invoke(_mix, count);

        // Con compressore o equalizzatore attivi, BlockRendered riceve una copia
        // presa qui: senza gli effetti del master, con voce e limiter propri.
        Action<float[], int> rendered = BlockRendered;
        // The separate copy is needed only when master effects would otherwise colour what
        // BlockRendered listeners get.
        bool tap = (eq || comp) && rendered is not null;
        if (tap)
        {
            if (_tap.Length < count)
            {
                _tap = new float[count];
            }

            // Take the copy after the volume and before compression, so the tap matches the output
            // except for the master effects.
            _mix.AsSpan(0, count).CopyTo(_tap);
        }

        if (comp)
        {
            fx.ApplyGains(_mix.AsSpan(0, count), _gains.AsSpan(0, frames));
        }

        VoiceProcessor voice = Voice;
        if (voice is not null)
        {
            // Con la copia attiva la voce va in entrambi i mix.
            if (tap)
            {
                if (_voice.Length < count)
                {
                    _voice = new float[count];
                }

                // The voice processor adds into its buffer, so it is cleared first and then summed
                // into both mixes once.
                Array.Clear(_voice, 0, count);
                voice.Render(_voice, count);
                for (int i = 0; i < count; i++)
                {
                    _mix[i] += _voice[i];
                    _tap[i] += _voice[i];
                }
            }
            else
            {
                voice.Render(_mix, count);
            }
        }

        // Equalizzatore dopo la somma, come il master di una consolle;
        // il limiter subito a valle.
        if (eq)
        {
            fx.ProcessEq(_mix.AsSpan(0, count));
        }

        // The limiter runs after the equalizer so an EQ boost cannot push the output past the
        // ceiling.
        _limiter.Process(_mix.AsSpan(0, count), channels);

        for (int i = 0; i < count; i++)
        {
            float v = _mix[i];
            // A hard clamp to the float range catches whatever the limiter lets through.
            v = v > 1f ? 1f : v < -1f ? -1f : v;
            _mix[i] = v;
            buffer[offset + i] = v;
        }

        // The clock advances only after the block is written, so all decks in the next block start
        // at the frame right after this one.
        Interlocked.Add(ref _framesRendered, frames);

        if (tap)
        {
            // The tap has its own limiter so its envelope state never mixes with the main
            // output's.
            _tapLimiter.Process(_tap.AsSpan(0, count), channels);
            for (int i = 0; i < count; i++)
            {
                float v = _tap[i];
                _tap[i] = v > 1f ? 1f : v < -1f ? -1f : v;
            }

            rendered(_tap, count);
        }
        else
        {
            rendered?.Invoke(_mix, count);
        }

        return count;
    }
}
