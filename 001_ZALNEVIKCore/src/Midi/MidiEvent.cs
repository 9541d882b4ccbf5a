namespace ZALNEVIK.Core.Midi;

/// <summary>
/// Immutable representation of a single MIDI event (channel or meta).
/// </summary>
public readonly record struct MidiEvent(
    long Tick,          // Absolute tick within the track
    double Ms,          // Converted real time in milliseconds
    int Track,          // Track index
    byte Status,        // Raw status byte (for channel events) or 0xFF for meta
    byte Data1,         // First data byte (note, controller, etc.)
    byte Data2,         // Second data byte (velocity, value, etc.)
    byte MetaType,      // Meta event type
    byte[] Bytes        // Full raw bytes of the event
)
{
    /// <summary>Is this a channel event?</summary>
    public bool IsChannel => Status is >= 0x80 and < 0xF0;
    /// <summary>Channel number 0‑15.</summary>
    public int Channel => Status & 0x0F;
    /// <summary>Command type, e.g., 0x90 for Note On, 0x80 for Note Off.</summary>
    public int Command => Status & 0xF0;

    /// <summary>
    /// Meta status 0xFF falls outside the IsChannel range.
    /// </summary>
    public bool IsMeta => Status == 0xFF;
    /// <summary>
    /// MIDI treats a Note On with velocity zero as a note release, so Data2 must be positive; any
    /// channel matches.
    /// </summary>
    public bool IsNoteOn => Command == 0x90 && Data2 > 0;
}
