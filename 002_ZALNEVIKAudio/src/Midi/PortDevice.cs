using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Audio.Midi;

/// <summary>La porta reale: parla solo chi ha la priorità e il tempo lo detta l'orologio del motore, in ms-parete.
/// Il ritardo d'uscita si aggiunge qui dentro.</summary>
public sealed class PortDevice(MidiPort port, Func<long, double> frameToWallMs, double delayMs) : IMidiDevice
{
    private long _blockStart;
    // L'ultimo volume master inviato; -1 forza il reinvio.
    private float _sentGain = -1;

    public bool BeginBlock(long masterFrame, float gain)
    {
        _blockStart = masterFrame;
        // True when another user held the port, so this device claims it and forces the volume to
        // be sent again.
        var reclaimed = !port.IsOwner(this);
        if (reclaimed) { port.Claim(this); _sentGain = -1; }
        gain = Math.Clamp(gain, 0, 1);
        // Changes of 0.005 or less are not sent, which keeps the port free of repeated volume
        // messages.
        if (Math.Abs(gain - _sentGain) > 0.005f)
        {
            _sentGain = gain;
            // 14-bit master volume, sent low 7 bits first; gain 0.5 rounds to 8192, sent as 0 and
            // 64.
            var v = (int)Math.Round(gain * 0x3FFF);
            port.SysEx(this, Due(0), [0x7F, 0x7F, 0x04, 0x01, (byte)(v & 0x7F), (byte)(v >> 7)]);
        }
        return reclaimed;
    }
    /// <summary>
    /// Sound comes from the external port, so this stream only gives silence.
    /// </summary>
    public void Render(float[] buffer, int offset, int frames) => Array.Clear(buffer, offset, frames * 2);
    public void Send(int frame, byte status, byte d1, byte d2) => port.Send(this, Due(frame), status, d1, d2);
    /// <summary>
    /// After any song SysEx, the next block sends the master volume again.
    /// </summary>
    public void SysEx(int frame, byte[] data) { port.SysEx(this, Due(frame), data); _sentGain = -1; }
    public void SetDrum(int channel, bool drum) { }
    // Una porta esterna non ha generatori SoundFont.
    public bool SetGenerator(int channel, SoundFontGenerator generator, float value) => false;

    /// <summary>All Notes Off (controller 123) e Reset All Controllers (121) su ogni canale.</summary>
    public void Reset()
    {
        for (var ch = 0; ch < 16; ch++)
        {
            // Due time 0 means these go out at once, not on the engine clock.
            port.Send(this, 0, (byte)(0xB0 | ch), 123, 0);
            port.Send(this, 0, (byte)(0xB0 | ch), 121, 0);
        }
    }

    /// <summary>Rilascia la porta.</summary>
    public void Silence() => port.Release(this);

    /// <summary>
    /// Absolute engine frame converted to wall-clock ms, plus the fixed output delay.
    /// </summary>
    private double Due(int frame) => frameToWallMs(_blockStart + frame) + delayMs;
}
