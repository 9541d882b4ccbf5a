namespace ZALNEVIK.Core.Midi;

/// <summary>Per-MIDI-channel summary.</summary>
public sealed record MidiChannelInfo(int Channel, bool HasNotes, string TrackName, int FirstProgram, int FirstBank = 0);
