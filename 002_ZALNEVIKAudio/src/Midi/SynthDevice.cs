/*
 * Drives the internal FluidSynth SoundFont synth as a MIDI device. Samples are rendered straight
 * into the block buffer, and each message is applied at once, so the frame offsets are ignored.
 */
using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Audio.Midi;

/// <summary>Il synth SoundFont interno: rende i campioni del blocco e riceve i messaggi subito.</summary>
public sealed class SynthDevice(FluidSynth synth) : IMidiDevice
{
    /// <summary>
    /// Always false, because there is no port to reclaim, so MidiReader never re-seeks to resend
    /// the channel state.
    /// </summary>
    public bool BeginBlock(long masterFrame, float gain) => false;
    public void Render(float[] buffer, int offset, int frames) => synth.Render(buffer, offset, frames);

    public void Send(int frame, byte status, byte d1, byte d2)
    {
        var ch = status & 0x0F;
        // The high nibble picks the message type and the low nibble the channel; for example, 0x93
        // is note-on on channel 3.
        switch (status & 0xF0)
        {
            case 0x80: synth.NoteOff(ch, d1); break;
            case 0x90:
                // A note-on with velocity 0 counts as a note-off, as MIDI defines.
                if (d2 == 0) synth.NoteOff(ch, d1);
                else synth.NoteOn(ch, d1, d2);
                break;
            case 0xA0: synth.KeyPressure(ch, d1, d2); break;
            case 0xB0: synth.ControlChange(ch, d1, d2); break;
            case 0xC0: synth.ProgramChange(ch, d1); break;
            case 0xD0: synth.ChannelPressure(ch, d1); break;
            // The 14-bit bend is rebuilt as d1 for the low 7 bits and d2 for the high 7 bits; for
            // example, d1=0 and d2=0x40 give 8192.
            case 0xE0: synth.PitchBend(ch, d1 | (d2 << 7)); break;
        }
    }

    public void SysEx(int frame, byte[] data) => synth.SysEx(data);
    public void SetDrum(int channel, bool drum) => synth.SetDrum(channel, drum);
    public void Reset() => synth.Reset();
    /// <summary>
    /// Returns true to report that the generator was applied, unlike a port device.
    /// </summary>
    public bool SetGenerator(int channel, SoundFontGenerator generator, float value) { synth.SetGenerator(channel, generator, value); return true; }
    public void Silence() { }
}
