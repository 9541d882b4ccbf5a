using ZALNEVIK.Audio.Midi;
using NAudio.Wave;

namespace ZALNEVIK.Audio;

/// <summary>Clock di uscita: sincronizzato → tempo reale dai frame riprodotti; non sincronizzato → ora corrente più latenza di riserva.</summary>
internal sealed class OutputClock
{
    public OutputClock(Func<long> playedFrames, int sampleRate, Func<long> framesRendered, int fallbackLatencyMs)
    { _playedFrames = playedFrames; _sampleRate = sampleRate; _framesRendered = framesRendered; _fallbackLatencyMs = fallbackLatencyMs; _wallOffsetMs = double.NaN; }

    /// <summary>Frame riprodotti secondo il clock Wasapi, riportati al rate nominale.</summary>
    public static Func<long> WasapiPosition(WasapiOut output, int sampleRate) => () =>
    {
        WaveFormat format = output.OutputWaveFormat;
        long frames = output.GetPosition() / format.BlockAlign;
        // Scales device frames to the nominal rate: 48000 device frames at a 44100 Hz nominal rate
        // become 44100.
        return format.SampleRate == sampleRate ? frames : frames * sampleRate / format.SampleRate;
    };

    /// <summary>Frame riprodotti: fisici tradotti sul rate nominale, limitati ai frame renderizzati (niente avanzamento ad uscita ferma).</summary>
    public long PlayedFrames
    {
        get
        {
            try
            {
                // Capping at rendered frames keeps the clock from running past what was handed to
                // the output.
                long raw = Math.Min(_playedFrames(), _framesRendered());
                if (raw > _lastPlayedFrame) // solo gli avanzamenti aggiornano l'offset.
                    Track(raw);
                // The value never decreases, even if the device position resets or goes back.
                _lastPlayedFrame = Math.Max(_lastPlayedFrame, raw);
            }
            catch { }
            return _lastPlayedFrame;
        }
    }

    public bool IsSynced => !double.IsNaN(Volatile.Read(ref _wallOffsetMs));

    public double FrameToWallMs(long frame)
    {
        double offset = Volatile.Read(ref _wallOffsetMs);
        return double.IsNaN(offset) ? MidiPort.NowMs + _fallbackLatencyMs : offset + (double)frame * 1000 / _sampleRate;
    }

    private void Track(long playedFrames)
    {
        // Offset osservato = ora - tempo-uscita; salti bruschi riallineati, altrimenti avvicinamento lento.
        double observed = MidiPort.NowMs - (double)playedFrames * 1000 / _sampleRate;
        double offset = Volatile.Read(ref _wallOffsetMs);
        // Jumps over 500 ms are taken at once. Smaller differences move the offset by 2% per
        // advance, so a 100 ms difference shifts it by 2 ms.
        double updated = double.IsNaN(offset) || Math.Abs(observed - offset) > 500 ? observed : offset + (observed - offset) * 0.02;
        Volatile.Write(ref _wallOffsetMs, updated);
    }

    private readonly Func<long> _playedFrames;
    private readonly int _sampleRate;
    private readonly Func<long> _framesRendered;
    private readonly int _fallbackLatencyMs;
    private long _lastPlayedFrame;
    private double _wallOffsetMs;
}
