using System.Globalization;

namespace ZALNEVIK.Core.Recording;

public static class RecordingName
{
    public const int MaxLength = 150;
    // Le sere di karaoke durano oltre la mezzanotte: la giornata cambia alle 6
    public const int DayStartHour = 6;

    // Nome di una registrazione: cantante, brano e data, oppure data e brano se manca il cantante
    public static string For(DateTime when, string? song, string? singer = null)
    {
        var cleanSinger = Clean(singer);
        // Con il cantante bastano ore e minuti; senza, restano anche i secondi
        var stamp = when.ToString(cleanSinger.Length == 0 ? "yyyy-MM-dd HH-mm-ss" : "yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture);
        var cleanSong = Clean(song);
        // Il brano accorcia, non il cantante e la data
        var room = MaxLength - stamp.Length - cleanSinger.Length - 6; // due separatori " - "
        if (cleanSong.Length > room)
        {
            // Room can be negative when the singer is very long, so the cut stops at zero and the
            // song is dropped.
            cleanSong = cleanSong[..Math.Max(0, room)].TrimEnd(' ', '.');
        }
        var parts = cleanSinger.Length == 0 ? new[] { stamp, cleanSong } : new[] { cleanSinger, cleanSong, stamp };
        return string.Join(" - ", parts.Where(p => p.Length > 0));
    }

    /// <summary>
    /// 2:00 on 3 March belongs to the 2 March folder; 6:00 starts the new day.
    /// </summary>
    public static string DayFolder(DateTime when) => when.AddHours(-DayStartHour).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // Un nome libero: due salvataggi per uno stesso brano nello stesso secondo non spariscono a vicenda
    public static string UniquePath(string folder, string name, string extension)
    {
        var path = Path.Combine(folder, name + extension);
        // Counting starts at 2, so the second copy is "name (2)".
        for (int n = 2; File.Exists(path); n++)
        {
            path = Path.Combine(folder, $"{name} ({n}){extension}");
        }
        return path;
    }

    private static string Clean(string? text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        text = new string((text ?? "").Select(c => invalid.Contains(c) ? ' ' : c).ToArray());
        // Trailing dots are removed because Windows does not keep them at the end of file names.
        return string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
    }
}
