namespace ZALNEVIK.Core.Midi;

public interface IMidiSink
{
    void Render(int frames);
    /// <summary>
    /// Every channel message passes two data bytes, even for messages that carry only one.
    /// </summary>
    void Send(byte status, byte data1, byte data2);
    void SysEx(byte[] data);
    void SetDrum(int channel, bool drum);
    void Reset();
    /// <summary>
    /// Best effort per-channel SoundFont generator override. Default implementation
    /// returns false so non-SoundFont sinks (e.g., test sinks) can decline gracefully.
    /// </summary>
    bool SetGenerator(int channel, SoundFontGenerator generator, float value) => false;
}
