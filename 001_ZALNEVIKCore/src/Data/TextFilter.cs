using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Search;
namespace ZALNEVIK.Core.Data;
/// <summary>Accent- and case-insensitive word matching for library search: diacritics are stripped
/// and text is split into alphanumeric words.</summary>
public static partial class TextFilter
{
    /// <summary>
    /// Spacing and enclosing marks survive Fold and stay inside words.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}\p{M}]+")]
    private static partial Regex Word();
    /// <summary>Normalized query words — empty query ⇒ empty list (matches everything).</summary>
    public static string[] Words(string? text) =>
        string.IsNullOrWhiteSpace(text) ? [] : Word().Matches(Fold(text)).Select(m => m.Value).ToArray();
    /// <summary>True when every query word is a prefix of a word in the song's searchable name — `artist
    /// title + filename + folder`, folded the same way. Word order does not matter.
    /// Empty query ⇒ matches.</summary>
    public static bool Matches(SongListItem song, string[] words, bool fuzzy = false)
    {
        if (words.Length == 0) return true;
        // A null artist or title joins as empty text.
        var songWords = Word().Matches(Fold(string.Join(' ', song.Artist, song.Title,
            LibraryPaths.SearchFileName(song.Path), LibraryPaths.SearchFolder(song.Folder)))).Select(m => m.Value)
            .ToList();
        // Matching is ordinal on folded text, so "beat" matches "beatles" but "eat" does not.
        return words.All(w => songWords.Any(s => s.StartsWith(w, StringComparison.Ordinal) ||
                                                 (fuzzy && Fuzzy.Near(w, s))));
    }
    /// <summary>How a song's <b>name</b> (artist/title) matches the query: 0 = exact name, 1 = all
    /// words present, 2 = all words as prefixes, 3 = fuzzy on top of prefix (only with
    /// <paramref name="fuzzy"/>), null = no match. Empty query ⇒ null.</summary>
    public static int? NameRank(string name, string[] words, bool fuzzy = false)
    {
        if (words.Length == 0) return null;
        var nameWords = Word().Matches(Fold(name)).Select(m => m.Value).ToList();
        // This is order-sensitive and needs the same word count, so "rhapsody bohemian" against
        // "Bohemian Rhapsody" ranks 1, not 0.
        if (nameWords.SequenceEqual(words)) return 0;
        if (words.All(w => nameWords.Contains(w))) return 1;
        if (words.All(w => nameWords.Any(n => n.StartsWith(w, StringComparison.Ordinal)))) return 2;
        if (fuzzy && words.All(w => nameWords.Any(n => n.StartsWith(w, StringComparison.Ordinal) ||
                                                       Fuzzy.Near(w, n)))) return 3;
        return null;
    }
    private static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        // FormD splits "é" into "e" plus a combining accent, which the category check drops, so
        // "Café" becomes "cafe". Letters with no decomposition, such as "ø", stay as they are.
        foreach (var c in s.Normalize(NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }
}
