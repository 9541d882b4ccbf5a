/*
 * Returns the offset for starting a song at its first note when settings enable that for its path,
 * otherwise 0.
 */
using ZALNEVIK.Audio;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Mixing;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Services;

public static class FirstNote
{
    public static long StartMs(SongListItem song, SongMeta meta, SongMetaRepository repo, AppSettings settings)
    {
        if (!settings.StartsFromFirstNote(song.Path)) return 0;
        var soundStart = meta.SoundStartMs;
        // The scanned start is cached in the metadata repository, so later calls skip the scan.
        if (soundStart is null)
        {
            try
            {
                if (MidiFile.IsMidiPath(song.Path))
                {
                    // MIDI files store both sound bounds, other files only the start.
                    var (s, e) = SilenceScanner.Scan(song.Path);
                    repo.SetSoundBounds(song.ContentKey, s, e);
                    soundStart = s;
                }
                else
                {
                    soundStart = SilenceScanner.ScanStart(song.Path);
                    repo.SetSoundStart(song.ContentKey, soundStart.Value);
                }
            }
            catch { return 0; }
        }
        return SilenceTrim.SkipTo(soundStart.Value);
    }
}
