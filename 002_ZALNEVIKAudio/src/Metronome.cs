/*
 * Plays a click track on its own WASAPI output, separate from the mixer. WASAPI calls Read on its
 * render thread. Read turns the frames rendered so far into wall-clock milliseconds through an
 * OutputClock, collects the clicks that fall in the block from the followed deck's grid and from
 * pending test beats, and renders FluidSynth in slices so each note starts on its own frame.
 * Follow, Test, DelayMs and Dispose are called from other threads and share the deck, count-in,
 * schedule, test list and synth with Read under one lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZALNEVIK.Audio.Midi;
using ZALNEVIK.Core.Midi;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZALNEVIK.Audio;

/// <summary>
/// Il metronomo su un'uscita audio a parte: un suono di FluidSynth sul canale 9
/// (la batteria), allineato all'orologio del mixer.
/// </summary>
public sealed class Metronome : ISampleProvider, IDisposable
{
    // Canale 9: la batteria.
    const int Channel = 9;
    // Intervallo tra i battiti di prova.
    const double TestBeatMs = 500;
    // Sotto questa soglia il segnale passa intatto.
    const float ClipKnee = 0.8f;

    readonly AudioEngine _main;
    readonly WasapiOut _out;
    readonly OutputClock _clock;
    readonly FluidSynth _synth;
    readonly object _sync = new();
    readonly MetronomeSchedule _schedule = new();
    readonly List<Click> _clicks = new(); // un solo thread, riusata
    /// <summary>
    /// Pending test clicks, kept in time order and consumed by CollectTest.
    /// </summary>
    readonly List<Click> _test = [];
    readonly int _latencyMs;
    /// <summary>
    /// Advanced by Read after each block and read through Interlocked, including by the clock.
    /// </summary>
    long _framesRendered;
    Deck _source;
    float[] _buf = [];
    IReadOnlyList<Beat> _countIn = [];
    /// <summary>
    /// Key of the note still sounding, or -1 when there is none.
    /// </summary>
    int _lastKey = -1;
    volatile bool _disposed;

    public float Volume { get; set; } = 0.8f;

    /// <summary>
    /// Ritardo in più della catena d'uscita, in millisecondi, sommato all'orologio.
    /// </summary>
    public int OutputDelayMs { get; set; }

    public string DeviceId { get; }
    public string DeviceName { get; }
    public WaveFormat WaveFormat { get; }

    public event Action<Exception> Stopped;
    public Metronome(AudioEngine main, string deviceId, int latencyMs)
    {
        _main = main;
        _latencyMs = latencyMs;

        MMDevice dev = AudioDevices.ResolveExact(deviceId, DataFlow.Render);
        DeviceId = dev.ID;
        DeviceName = dev.FriendlyName;
        // The synth and the output both run at the device's shared mix rate, in stereo float.
        int rate = dev.AudioClient.MixFormat.SampleRate;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);

        _synth = new FluidSynth(rate, 16);
        try
        {
            _synth.Configure(new MidiSynthOptions.Values(6, 16, false, 0, false, 0));
            _synth.LoadSoundFont(MidiSynthOptions.DefaultSoundFont);
            _synth.SetDrum(Channel, true);

            _out = new WasapiOut(dev, AudioClientShareMode.Shared, true, latencyMs);
            // Once disposed, stop events are no longer forwarded.
            _out.PlaybackStopped += (_, e) => { if (!_disposed) { Stopped?.Invoke(e.Exception); } };

            _out.Init(new SampleToWaveProvider(this));
            // The clock combines the device position with the frames rendered here and is built
            // before Play starts playback.
            _clock = new OutputClock(OutputClock.WasapiPosition(_out, rate), rate,
                () => Interlocked.Read(ref _framesRendered), latencyMs);
            _out.Play();
        }
        catch
        {
            // _out is still null if creating it failed.
            _out?.Dispose();
            _synth.Dispose();
            throw;
        }
    }
    public MetronomeSound Sound { get; set; }

    public double DelayMs
    {
        get { lock (_sync) { return _schedule.DelayMs; } }
        set { lock (_sync) { _schedule.DelayMs = value; } }
    }

    /// <summary>
    /// Segue la griglia del deck, con un eventuale conteggio iniziale; null ferma.
    /// </summary>
    public void Follow(Deck deck, IReadOnlyList<Beat> countIn = null)
    {
        lock (_sync)
        {
            _source = deck;
            _countIn = countIn ?? [];
            if (deck == null)
            {
                _schedule.Reset();
            }
        }
    }

    /// <summary>Quattro battiti di prova, indipendenti dal Follow: il primo è accentato.</summary>
    public void Test()
    {
        lock (_sync)
        {
            // A new Test replaces any beats still pending.
            _test.Clear();
            // Adds 100 ms to the known output delay so the first beat is not already late when it
            // is rendered; the beats land at now, +500, +1000 and +1500 ms.
            double now = MidiPort.NowMs + _latencyMs + OutputDelayMs + 100;
            for (int i = 0; i < 4; i++)
            {
                _test.Add(new Click(now + i * TestBeatMs, i == 0));
            }
        }
    }

    /// <summary>Legge la posizione dell'orologio d'uscita.</summary>
    public void Poll() { _ = _clock.PlayedFrames; }

    int ISampleProvider.Read(float[] buffer, int offset, int count)
    {
        // Trimmed to whole stereo frames: 1001 samples become 1000, that is 500 frames.
        count -= count % 2;
        int frames = count / 2;
        int rate = WaveFormat.SampleRate;
        if (_buf.Length < count)
        {
            _buf = new float[count];
        }

        // Wall time of this block's first frame plus the extra delay; at 48,000 Hz a 480-frame
        // block covers 10 ms.
        double blockMs = _clock.FrameToWallMs(Interlocked.Read(ref _framesRendered)) + OutputDelayMs;
        double endMs = blockMs + frames * 1000.0 / rate;

        lock (_sync)
        {
            _clicks.Clear();
            // Until the clock is synced no clicks are added, but the synth still renders the whole
            // block.
            if (_clock.IsSynced)
            {
                CollectSong(blockMs, endMs);
                CollectTest(blockMs, endMs);
            }

            // Il synth rende fino a ogni click, poi lo suona.
            int start = 0;
            foreach (Click click in _clicks)
            {
                // With the block at 1000 ms, a click at 1004 ms and 48,000 Hz, the note starts at
                // frame 192. Clamping to start keeps the slices in order and plays late clicks at
                // once.
                int at = Math.Clamp((int)Math.Round((click.WallMs - blockMs) * rate / 1000),
                    start, frames);
                // Offsets are doubled because the samples are interleaved stereo.
                _synth.Render(_buf, start * 2, at - start);
                start = at;
                Strike(click.Accent);
            }

            _synth.Render(_buf, start * 2, frames - start);
        }

        float vol = Volume;
        for (int i = 0; i < count; i++)
        {
            buffer[offset + i] = SoftClip(_buf[i] * vol);
        }

        Interlocked.Add(ref _framesRendered, frames);
        return count;
    }

    /// <summary>
    /// Soft-knee: lineare fino a ClipKnee, poi tanh verso 1.
    /// </summary>
    public static float SoftClip(float s)
    {
        float a = MathF.Abs(s);
        if (a <= ClipKnee)
        {
            return s;
        }
        // For 0.9: (0.9 − 0.8) / 0.2 = 0.5, tanh 0.5 ≈ 0.462, so the result is 0.8 + 0.2 × 0.462 ≈
        // 0.892. The output never exceeds 1 in magnitude.
        return MathF.CopySign(ClipKnee + (1f - ClipKnee) * MathF.Tanh((a - ClipKnee) / (1f - ClipKnee)), s);
    }

    void CollectSong(double from, double to)
    {
        Deck deck = _source;
        BeatGrid grid = deck?.BeatGrid;
        if (grid is null || grid.Count == 0)
        {
            return;
        }

        if (!deck.TryGetTiming(out long frame, out double contentMs, out double tempo, out bool countingIn))
        {
            return;
        }
        // The deck frame is mapped to wall time by the main engine's clock, so song clicks share
        // one timeline with this output's block times.
        var timing = new DeckTiming(_main.FrameToWallMs(frame), contentMs, tempo, countingIn);

        _schedule.Collect(grid, _countIn, timing, from, to, _clicks);
    }

    void CollectTest(double from, double to)
    {
        if (_test.Count == 0)
        {
            return;
        }

        // I battiti sono in ordine di tempo: quelli dovuti sono in testa.
        int due = 0;
        while (due < _test.Count && _test[due].WallMs < to)
        {
            due++;
        }

        if (due == 0)
        {
            return;
        }

        // Quelli già troppo vecchi si scartano.
        foreach (Click c in System.Linq.Enumerable.Where(
            System.Linq.Enumerable.Take(_test, due), c => c.WallMs >= from - 50))
        {
            // Beats more than 50 ms before the block are dropped; the others play at the block
            // start through Read's clamp.
            _clicks.Add(c);
        }

        // Every due beat leaves the list, whether it is played or dropped.
        _test.RemoveRange(0, due);
        // Song and test clicks share one list, and Read needs them in time order.
        _clicks.Sort((a, b) => a.WallMs.CompareTo(b.WallMs));
    }

    // Una nota alla volta: la precedente si spegne.
    void Strike(bool downbeat)
    {
        (int plain, int accent) = MetronomeSounds.Notes(Sound);
        // A click is accented only when it is a downbeat and Accent is on.
        bool accented = downbeat && Accent;

        if (_lastKey >= 0)
        {
            _synth.NoteOff(Channel, _lastKey);
        }

        _lastKey = accented ? accent : plain;
        _synth.NoteOn(Channel, _lastKey, accented ? MetronomeSounds.AccentVelocity : MetronomeSounds.NormalVelocity);
    }
    public bool Accent { get; set; } = true;

    public void Dispose()
    {
        // Set first so the PlaybackStopped raised by Stop is not reported.
        _disposed = true;
        try { _out.Stop(); } catch { }
        _out.Dispose();
        lock (_sync)
        {
            // Taken under the lock, so disposal waits for any Read that is still rendering.
            _synth.Dispose();
        }
    }
}
