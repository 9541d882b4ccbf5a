using System.Text.RegularExpressions;

namespace ZALNEVIK.Core.Library;

/// <summary>
/// Artist and title read from a file name of the form "Artist - Title", for songs whose tags do
/// not give them.
/// </summary>
public static partial class FilenameMetadata
{
    /// <summary>The file name without extension, underscores as spaces, runs of spaces as one.</summary>
    public static string CleanName(string path) =>
        Spaces().Replace(Path.GetFileNameWithoutExtension(path).Replace('_', ' '), " ").Trim();

    /// <summary>"a - b" split at the first spaced dash into two non-empty parts; null otherwise,
    /// so a hyphen inside a name ("Jay-Z") does not split.</summary>
    public static (string Artist, string Title)? Split(string name)
    {
        var m = Dash().Match(name);
        if (!m.Success) return null;
        string artist = name[..m.Index].Trim(), title = name[(m.Index + m.Length)..].Trim();
        return artist.Length > 0 && title.Length > 0 ? (artist, title) : null;
    }

    /// <summary>Artist and title by position: the first part is the artist. A name that does not
    /// split is all title.</summary>
    public static (string? Artist, string Title) Parse(string path)
    {
        var name = CleanName(path);
        return Split(name) is (string artist, string title) ? (artist, title) : (null, name);
    }

    /// <summary>
    /// As <see cref="Parse(string)"/>, but the part the library trusts more as an artist is taken
    /// as the artist, so "Title - Artist" names come out right; a tie keeps the first part.
    /// </summary>
    public static (string? Artist, string Title) Parse(string path, KnownArtists known)
    {
        var name = CleanName(path);
        if (Split(name) is not (string first, string second)) return (null, name);
        return known.Score(second) > known.Score(first) ? (second, first) : (first, second);
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"\s[-–]\s")]
    private static partial Regex Dash();
}
