/*
 * Turns program songs into a semicolon-separated CSV with a localized header row, reducing every
 * cell to plain characters. Write puts Headers before the Cells of each song, passes each cell
 * through Plain, doubles inner quotes and wraps the cell in quotes.
 */
using System.Globalization;
using System.Text;

namespace ZALNEVIK.Core.MusicPrograms;

/// <summary>CSV a punto e virgola per la SIAE, con accenti semplificati.</summary>
public static class SetlistCsv
{
    /// <summary>
    /// Covers characters that Unicode decomposition leaves whole, so Plain has to map them itself.
    /// </summary>
    private static readonly Dictionary<char, string> Letters = new()
    {
        ['đ'] = "d",
        ['Đ'] = "D",
        ['ł'] = "l",
        ['Ł'] = "L",
        ['ø'] = "o",
        ['Ø'] = "O",
        ['ß'] = "ss",
        ['æ'] = "ae",
        ['Æ'] = "AE",
        ['œ'] = "oe",
        ['Œ'] = "OE",
        ['‘'] = "'",
        ['’'] = "'",
        ['“'] = "\"",
        ['”'] = "\"",
        ['–'] = "-",
        ['—'] = "-",
        ['…'] = "...",
    };

    /// <summary>Semplifica solo i caratteri, l'ordine del testo resta quello scritto.</summary>
    public static string Plain(string text)
    {
        var result = new StringBuilder(text.Length);
        string decomposed = text.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < decomposed.Length; i++)
        {
            char c = decomposed[i];
            // After FormD decomposition, accents are separate combining marks. For example, è
            // becomes e plus a grave mark, which is written as e', while other marks such as a
            // tilde are dropped.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                // Gli accenti grave e acuto si cambiano con l'apice solo su una vocale.
                if (c is '\u0300' or '\u0301' && result.Length > 0 && "aeiouAEIOU".Contains(result[^1]))
                    result.Append('\'');
                continue;
            }
            result.Append(Letters.TryGetValue(c, out var replacement) ? replacement : c);
        }
        // Recomposes whatever combining sequences remain.
        return result.ToString().Normalize(NormalizationForm.FormC);
    }

    public static string[] Headers() =>
    [
        I18n.L.T("Titolo"),
        I18n.L.T("Interprete"),
        I18n.L.T("Autori"),
        I18n.L.T("Durata"),
        I18n.L.T("Esecuzioni"),
        I18n.L.T("Note"),
    ];

    public static string[] Cells(ProgramSong s) =>
    [
        s.Title.Trim(),
        s.Artist.Trim(),
        s.Authors.Trim(),
        s.DurationText,
        s.Plays.ToString(CultureInfo.InvariantCulture),
        s.Notes.Trim(),
    ];

    public static string Write(IEnumerable<ProgramSong> songs)
    {
        var csv = new StringBuilder();
        foreach (var cells in songs.Select(Cells).Prepend(Headers()))
            csv.Append(string.Join(";", cells.Select(c => "\"" + Plain(c).Replace("\"", "\"\"") + "\""))).Append("\r\n");
        return csv.ToString();
    }
}
