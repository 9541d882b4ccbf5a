using ZALNEVIK.Audio;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Mixing;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Services;

/// <summary>The twin of <see cref="FirstNote"/>: where a song is cut after its last sound.</summary>
public static class LastNote
{
    public static long EndMs(SongListItem song, SongMeta meta, SongMetaRepository repo, AppSettings settings, long durationMs)
    {
        // Returns 0 (the file's own end) when the setting is off for this path or the scan throws.
        if (!settings.EndsAtLastNote(song.Path)) return 0;
        var soundEnd = meta.SoundEndMs;
        if (soundEnd is null)
        {
            try
            {
                // Both bounds are stored, so a cached end always has its start (the presentations
                // scan only songs with no end). Other files than MIDI read only their head up to
                // the first sound and their tail. The result is cached so the file is scanned once.
                if (MidiFile.IsMidiPath(song.Path))
                {
                    var (s, e) = SilenceScanner.Scan(song.Path);
                    repo.SetSoundBounds(song.ContentKey, s, e);
                    soundEnd = e;
                }
                else
                {
                    long start = repo.Get(song.ContentKey).SoundStartMs ?? SilenceScanner.ScanStart(song.Path);
                    soundEnd = SilenceScanner.ScanEnd(song.Path);
                    repo.SetSoundBounds(song.ContentKey, start, soundEnd.Value);
                }
            }
            catch { return 0; }
        }
        return SilenceTrim.CutAt(soundEnd.Value, durationMs);
    }
}
