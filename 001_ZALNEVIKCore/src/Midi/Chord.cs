namespace ZALNEVIK.Core.Midi;

/// <summary>
/// A chord: its root, its quality and its bass note, -1 for none.
/// </summary>
public readonly record struct Chord ( int Root, ChordQuality Quality, int Bass = -1 );
