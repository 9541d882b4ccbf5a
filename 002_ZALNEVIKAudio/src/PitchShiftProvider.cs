using NAudio.Wave;
using SoundTouch;

namespace ZALNEVIK.Audio;

/// <summary>Pitch/tempo indipendenti via SoundTouch: cambia il pitch senza cambiare il tempo e viceversa.</summary>
public sealed class PitchShiftProvider : ISampleProvider
{
    public PitchShiftProvider(ISampleProvider source) { _source = source; _channels = source.WaveFormat.Channels; _st.SampleRate = source.WaveFormat.SampleRate; _st.Channels = _channels; }

    public WaveFormat WaveFormat => _source.WaveFormat;
    /// <summary>Semitoni (0 = invariato, positivo più alto); mappato sul ratio di pitch di SoundTouch (2^(n/12)).</summary>
    public double Semitones { get => _st.PitchSemiTones; set => _st.PitchSemiTones = value; }
    public double Tempo { get => _st.Tempo; set => _st.Tempo = value; }

    public void Reset()
    {
        // Clearing drops the buffered audio and the end flag, so the next Read pulls from the
        // source again.
        _st.Clear();
        _eof = false;
    }

    /// <summary>Alimenta SoundTouch dalla sorgente finché il buffer non è pieno; a fine sorgente svuota la latenza interna.</summary>
    public int Read(float[] buffer, int offset, int count)
    {
        // Only whole frames are produced. With 2 channels, a count of 1023 becomes 1022.
        count -= count % _channels;
        int written = 0;
        while (written < count)
        {
            int got = _st.ReceiveSamples(buffer.AsSpan(offset + written, count - written), (count - written) / _channels);
            written += got * _channels;
            if (written >= count) break;
            if (_eof)
            {
                // Once the tail is drained, a return shorter than count, or zero, signals end of
                // stream.
                if (got == 0) break;
                continue;
            }
            int read = _source.Read(_in, 0, _in.Length);
            read -= read % _channels;
            // Flush runs once, when the source is exhausted, and pushes out SoundTouch's buffered
            // tail. After that, _eof keeps the source from being read again.
            if (read == 0) { _st.Flush(); _eof = true; continue; }
            _st.PutSamples(_in.AsSpan(0, read), read / _channels);
        }
        return written;
    }

    private readonly ISampleProvider _source;
    private readonly SoundTouchProcessor _st = new();
    private readonly float[] _in = new float[8192];
    private readonly int _channels;
    private bool _eof;
}
