using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Core.Data;

/// Ρυθμίσεις και στοιχεία ανά τραγούδι, με κλειδί το `ContentKey`.
public sealed class SongMeta
{
    /// <summary>
    /// Same content key as SongRecord, so a song's settings follow it across .cdg/.mp3 pairs and
    /// moves.
    /// </summary>
    public string ContentKey { get; init; } = "";

    /// <summary>
    /// Empty constructor leaves ContentKey as "", for object creation by a mapper.
    /// </summary>
    public SongMeta()
    {
    }

    public SongMeta(string contentKey)
    {
        ContentKey = contentKey;
    }
    /// <summary>
    /// Key shift in semitones for the song.
    /// </summary>
    public int Pitch { get; init; }
    /// Σημειωμένο ως ελαττωματικό.
    public bool NotWorking { get; init; }
    public string Notes { get; init; }
    /// Μετατόπιση συγχρονισμού, σε ms.
    public long SyncOffsetMs { get; init; }
    /// <summary>
    /// Tempo setting for the song.
    /// </summary>
    public int Tempo { get; init; }
    /// Ενίσχυση/εξασθένιση σε dB.
    public int GainDb { get; init; }
    /// Ρυθμίσεις MIDI ως JSON (βλ. `MidiSettings`), ή null.
    public string? Midi { get; init; }
    /// Αρχή και τέλος του ήχου σε ms· null = δεν έχουν βρεθεί ακόμα.
    public long? SoundStartMs { get; init; }
    public long? SoundEndMs { get; init; }
    /// Μετρημένη ακουστότητα σε LUFS· null = δεν έχει μετρηθεί ακόμα.
    public double? LoudnessLufs { get; init; }
    /// Πόσες φορές έχει παιχτεί το τραγούδι. 0 = ποτέ.
    public int PlayCount { get; init; }
    /// Πότε παίχτηκε τελευταία φορά· null = ποτέ.
    public long? LastPlayed { get; init; }

    /// <summary>
    /// Parsed from the Midi JSON each time it is read, so changes to the result are not kept.
    /// </summary>
    public MidiSongSettings MidiSettings => MidiSongSettings.FromJson(Midi);
}
