using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Audio.Midi;

/// <summary>Dove finiscono i messaggi midi di un <see cref="MidiReader"/>: il synth interno o una porta esterna.</summary>
public interface IMidiDevice
{
    /// <summary>Inizio di un blocco; true se il dispositivo ha appena ripreso la porta e va rimandato lo stato.</summary>
    bool BeginBlock(long masterFrame, float gain);
    /// <summary>
    /// Must fill exactly frames * 2 samples from offset, because the reader advances by that
    /// amount.
    /// </summary>
    void Render(float[] buffer, int offset, int frames);
    /// <summary>
    /// Frame is the offset inside the current block, not an absolute time.
    /// </summary>
    void Send(int frame, byte status, byte d1, byte d2);
    void SysEx(int frame, byte[] data);
    void SetDrum(int channel, bool drum);
    void Reset();
    bool SetGenerator(int channel, SoundFontGenerator generator, float value);
    /// <summary>
    /// Called when playback stops.
    /// </summary>
    void Silence();
}
