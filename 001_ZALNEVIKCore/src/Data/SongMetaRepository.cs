/*
 * Keeps per-content song attributes in song_meta, one row per content_key, shared by every song
 * record with that key. Each setter writes with INSERT … ON CONFLICT, so the first write creates
 * the row and later writes change only their own columns. PitchOfSong returns an SQL fragment, not
 * a value; QueueRepository.Add embeds it with "@songId" so a new queue entry takes the stored
 * pitch, or 0.
 */
using ZALNEVIK.Core.Midi;
using Dapper;

namespace ZALNEVIK.Core.Data;

/// <summary>Gli attributi vivono sul contenuto.</summary>
public sealed class SongMetaRepository(Database db)
{
    public SongMeta Get(string contentKey)
    {
        using var c = db.Open();
        // With no row, returns a fresh SongMeta for the key. cdg_offset_ms is read back as
        // sync_offset_ms, the column SetSyncOffset writes.
        return c.QuerySingleOrDefault<SongMeta>(
            "SELECT content_key, pitch, not_working, notes, cdg_offset_ms AS sync_offset_ms, tempo, gain_db, play_count, last_played, midi, sound_start_ms, sound_end_ms, loudness_lufs FROM song_meta WHERE content_key = @contentKey",
            new { contentKey }) ?? new SongMeta(contentKey);
    }

    public void SetPitch(string contentKey, int pitch) => Upsert(contentKey, "pitch", pitch);

    /// <summary>SQL per il tono salvato del brano (0 se manca).</summary>
    internal static string PitchOfSong(string songId) =>
        "COALESCE((SELECT m.pitch FROM songs s JOIN song_meta m ON m.content_key = s.content_key WHERE s.id = " + songId + "), 0)";

    public void SetTempo(string contentKey, int percent) => Upsert(contentKey, "tempo", percent);
    public void SetGain(string contentKey, int db) => Upsert(contentKey, "gain_db", db);
    public void SetNotWorking(string contentKey, bool notWorking) => Upsert(contentKey, "not_working", notWorking ? 1 : 0);

    /// <summary>
    /// Blank or whitespace-only notes are stored as NULL, not as an empty string.
    /// </summary>
    public void SetNotes(string contentKey, string? notes) =>
        Upsert(contentKey, "notes", string.IsNullOrWhiteSpace(notes) ? null : notes.Trim());

    public void SetSyncOffset(string contentKey, long offsetMs) => Upsert(contentKey, "cdg_offset_ms", offsetMs);

    public void SetMidi(string contentKey, MidiSongSettings settings) => Upsert(contentKey, "midi", settings.ToJson());

    /// <summary>Confini del tratto sonoro rilevati.</summary>
    public void SetSoundBounds(string contentKey, long startMs, long endMs)
    {
        using var c = db.Open();
        // Both bounds are written in one statement. SetSoundStart changes only the start and
        // leaves any stored end as it is.
        c.Execute("""
            INSERT INTO song_meta(content_key, sound_start_ms, sound_end_ms) VALUES (@contentKey, @startMs, @endMs)
            ON CONFLICT(content_key) DO UPDATE SET sound_start_ms = excluded.sound_start_ms, sound_end_ms = excluded.sound_end_ms
            """, new { contentKey, startMs, endMs });
    }

    public void SetSoundStart(string contentKey, long startMs) =>
        Upsert(contentKey, "sound_start_ms", startMs);

    public void SetLoudness(string contentKey, double lufs) =>
        Upsert(contentKey, "loudness_lufs", lufs);

    /// <summary>Conta un'esecuzione e ne segna l'ora.</summary>
    public void RegisterPlay(string contentKey)
    {
        using var c = db.Open();
        // A first play inserts play_count 1. Each later play adds 1 and replaces last_played with
        // the current time.
        c.Execute("""
            INSERT INTO song_meta(content_key, play_count, last_played) VALUES (@contentKey, 1, @now)
            ON CONFLICT(content_key) DO UPDATE SET play_count = play_count + 1, last_played = excluded.last_played
            """, new { contentKey, now = Database.Now() });
    }

    void Upsert(string contentKey, string column, object? value)
    {
        using var c = db.Open();
        // The column name goes straight into the SQL text. Only the value is bound as a parameter,
        // and every caller in this class passes a fixed column name.
        c.Execute($"""
            INSERT INTO song_meta(content_key, {column}) VALUES (@contentKey, @value)
            ON CONFLICT(content_key) DO UPDATE SET {column} = excluded.{column}
            """, new { contentKey, value });
    }
}
