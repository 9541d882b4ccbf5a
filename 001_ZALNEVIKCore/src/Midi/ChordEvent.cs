namespace ZALNEVIK.Core.Midi;

/// <summary>
/// One chord sounding over a span of the song.
/// </summary>
public readonly record struct ChordEvent( long StartMs, long EndMs, Chord Chord );
