using ZALNEVIK.Audio;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Mixing;
using ZALNEVIK.Core.Settings;

namespace ZALNEVIK.App.Services;

/// <summary>Per-song gain for the "Normalizza volume" setting: reuses the stored
/// loudness, and measures (and caches) it for songs that have none; MIDI songs
/// always pass through at unity; a failed measurement falls back to unity.</summary>
public static class Normalization
{
    public static float Gain(SongListItem song, SongMeta meta, SongMetaRepository repo, AppSettings settings)
    {
        // MIDI songs and a disabled setting get unity gain without measuring anything.
        if (!settings.NormalizeVolume || song.IsMidi) return 1f;
        double? lufs = meta.LoudnessLufs;
        if (lufs is null)
        {
            try
            {
                // A scan that finds no loudness stores -70 LUFS, so the song is not rescanned next
                // time.
                lufs = SilenceScanner.ScanLoudness(song.Path) ?? -70d;
                repo.SetLoudness(song.ContentKey, lufs.Value);
            }
            catch { return 1f; }
        }
        return Loudness.GainLinear(lufs);
    }
}
