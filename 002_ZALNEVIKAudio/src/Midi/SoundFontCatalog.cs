using System.Collections.Concurrent;
using System.IO;
using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Audio.Midi;

/// <summary>I preset del file .sf2 con la data di modifica, per non rileggerlo ogni volta che si apre la scelta.</summary>
public static class SoundFontCatalog
{
    // Una lettura sola per file, condivisa; si rifà quando il file cambia.
    private static readonly ConcurrentDictionary<string, (DateTime Written, Task<SoundFontPresets> Catalog)> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Task<SoundFontPresets> GetAsync(string path)
    {
        // A missing file gets the default timestamp, so its result stays cached until the file
        // appears.
        var written = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : default;
        // A task is cached, not a result, so callers arriving at the same time share one read. A
        // new read starts only when the write time differs.
        return Cache.AddOrUpdate(path, _ => (written, Read(path)),
            (_, old) => old.Written == written ? old : (written, Read(path))).Catalog;
    }

    private static Task<SoundFontPresets> Read(string path) => Task.Run(() =>
    {
        // A file that cannot be read, or a native library that cannot be found, falls back to the
        // General MIDI presets without failing the task.
        try { return new SoundFontPresets(FluidSynth.ReadPresets(path)); }
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException or DllNotFoundException) { return SoundFontPresets.GeneralMidiOnly; }
    });
}
