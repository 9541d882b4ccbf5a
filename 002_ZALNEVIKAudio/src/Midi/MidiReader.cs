using ZALNEVIK.Core.Midi;
using NAudio.Wave;

namespace ZALNEVIK.Audio.Midi;

/// <summary>N canali midi verso un <see cref="IMidiDevice"/>, letto da NAudio come sorgente audio: la pista midi
/// si ascolta, si mette in pausa e si riposiziona come una traccia audio.</summary>
public sealed class MidiReader : WaveStream, ISampleProvider, IMidiSink
{
    /// <summary>
    /// Frames already rendered in the current block; a message sent now is dated by this offset.
    /// </summary>
    private readonly IMidiDevice _device;
    private readonly MidiSequencer _seq;
    private readonly WaveFormat _format;
    private int _outPos;
    private int _frame;
    private float[] _out = [];

    /// <summary>Applica il mix del brano passando dal sequencer, che invia i messaggi al dispositivo.</summary>
    public void SetMix(MidiSongSettings mix) => _seq.SetMix(mix, this);

    /// <summary>Zittisce il dispositivo: sulla porta la rilascia, sul SoundFont non fa nulla.</summary>
    public void Silence() => _device.Silence();

    /// <summary>Il frame assoluto del motore da cui parte il blocco in lettura: il dispositivo lo usa per datare i messaggi.</summary>
    public long BlockStartFrame { get; set; }

    /// <summary>Riposiziona il sequencer dove già si trova, rimandando al dispositivo lo stato dei canali.</summary>
    public void Panic()
    {
        // The offset restarts at zero because messages sent by the seek are dated from the start
        // of the block.
        _frame = 0;
        _seq.Seek(_seq.PositionMs, this);
    }

    /// <summary>Copia, per ognuno dei 16 canali, le note accese, il programma, il banco e se è di batteria.</summary>
    public void ReadChannels(int[] noteOns, int[] programs, int[] banks, bool[] drums)
    {
        // Every array must hold at least 16 entries, one per MIDI channel.
        for (var c = 0; c < 16; c++)
        {
            noteOns[c] = _seq.NoteOnCount(c);
            programs[c] = _seq.ProgramOf(c);
            banks[c] = _seq.BankOf(c);
            drums[c] = _seq.IsDrum(c);
        }
    }

    /// <summary>
    /// The sequencer, the beat grid and the output format share one sample rate. The format is
    /// always stereo float.
    /// </summary>
    public MidiReader(string path, IMidiDevice device, int sampleRate)
    {
        _device = device;
        var file = MidiFile.Load(path);
        _seq = new MidiSequencer(file, sampleRate);
        Grid = BeatGrid.From(file);
        _format = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
    }

    /// <summary>Il guadagno passato al dispositivo all'inizio di ogni blocco.</summary>
    public float OutputGain { get; set; } = 1f;

    public override WaveFormat WaveFormat => _format;
    public BeatGrid Grid { get; }
    public double Tempo { get => _seq.Tempo; set => _seq.Tempo = value; }
    public int Transpose { get => _seq.Transpose; set => _seq.Transpose = value; }

    /// <summary>
    /// The length is reported in bytes of that stereo float format, so NAudio can treat the song as
    /// audio.
    /// </summary>
    public override long Length => MsToBytes(_seq.TotalMs);

    public override long Position
    {
        get => MsToBytes(_seq.PositionMs);
        set
        {
            _frame = 0;
            // Bytes are turned back into milliseconds; with 44100 Hz stereo float that is 352800
            // bytes per second.
            _seq.Seek(value * 1000.0 / _format.AverageBytesPerSecond, this);
        }
    }

    /// <summary>
    /// The buffer is kept so Render can write into it. Count is in samples, so count / 2 stereo
    /// frames are processed and the frames produced are returned as samples.
    /// </summary>
    public int Read(float[] buffer, int offset, int count)
    {
        _out = buffer;
        _outPos = offset;
        _frame = 0;
        // Se il dispositivo ha appena ripreso la porta, si rimanda lo stato dei canali dal punto attuale.
        if (_device.BeginBlock(BlockStartFrame, OutputGain))
            _seq.Seek(_seq.PositionMs, this);
        // The block's messages are dated from offset zero.
        return _seq.Process(count / 2, this) * 2;
    }

    public override int Read(byte[] buffer, int offset, int count)
        => throw new NotSupportedException("Il MIDI si legge come ISampleProvider.");

    /// <summary>
    /// Rounds down to a whole frame; at 44100 Hz, 1 ms gives 352.8 bytes, which becomes 352, or 44
    /// frames of 8 bytes.
    /// </summary>
    private long MsToBytes(double ms)
        => (long)(ms * _format.AverageBytesPerSecond / 1000.0) / _format.BlockAlign * _format.BlockAlign;

    // --- IMidiSink: gli eventi del file arrivano al dispositivo con il loro tempo in frame ---
    void IMidiSink.Render(int frames)
    {
        _device.Render(_out, _outPos, frames);
        // Two floats per frame, left and right.
        _outPos += frames * 2;
        _frame += frames;
    }

    void IMidiSink.Send(byte status, byte d1, byte d2)
    {
        _device.Send(_frame, status, d1, d2);
    }

    void IMidiSink.SysEx(byte[] data)
    {
        _device.SysEx(_frame, data);
    }

    void IMidiSink.SetDrum(int channel, bool drum)
    {
        _device.SetDrum(channel, drum);
    }

    void IMidiSink.Reset()
    {
        _device.Reset();
    }

    bool IMidiSink.SetGenerator(int channel, SoundFontGenerator generator, float value)
        => _device.SetGenerator(channel, generator, value);
}
