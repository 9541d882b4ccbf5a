namespace ZALNEVIK.Core.Library;

/// <summary>
/// How the library spells and compares folders: one normalized form per folder, case-insensitive
/// containment, and the text the search index keeps for file and folder names.
/// </summary>
public static class LibraryPaths
{
    private static readonly char[] Separators = [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];

    /// <summary>The full path without a trailing separator (a drive root keeps its own).</summary>
    public static string Normalize(string root) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

    /// <summary>The folder a file sits in, as the songs.folder column holds it.</summary>
    public static string FolderOf(string filePath) =>
        Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(filePath) ?? "");

    /// <summary>The file name without extension, for the search index.</summary>
    public static string SearchFileName(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>
    /// The folder's names below its drive or share, joined by " › ": searchable words without the
    /// drive letter, and readable as a location. A root gives itself without the separator.
    /// </summary>
    public static string SearchFolder(string folder)
    {
        var names = folder[(Path.GetPathRoot(folder)?.Length ?? 0)..].Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        return names.Length > 0 ? string.Join(" › ", names) : folder.TrimEnd(Separators);
    }

    /// <summary>True when <paramref name="path"/> lies strictly below <paramref name="root"/>; the
    /// root itself is not under itself.</summary>
    public static bool IsUnder(string path, string root)
    {
        path = Path.TrimEndingDirectorySeparator(path);
        root = Path.TrimEndingDirectorySeparator(root);
        if (path.Length <= root.Length || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
        // "C:\Songs2" is not under "C:\Songs"; a drive root already ends with its separator.
        return Separators.Contains(root[^1]) || Separators.Contains(path[root.Length]);
    }

    public static bool IsSameOrUnder(string path, string root) =>
        string.Equals(Path.TrimEndingDirectorySeparator(path), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase)
        || IsUnder(path, root);

    /// <summary>The root, as written in <paramref name="roots"/>, that holds <paramref name="path"/>
    /// or is that folder; null when none does.</summary>
    public static string? CoveringRoot(string path, IEnumerable<string> roots)
    {
        var full = Normalize(path);
        return roots.FirstOrDefault(r => IsSameOrUnder(full, Normalize(r)));
    }

    /// <summary>The roots that lie inside <paramref name="folder"/>, which would cover them.</summary>
    public static List<string> CoveredRoots(string folder, IEnumerable<string> roots)
    {
        var full = Normalize(folder);
        return roots.Where(r => IsUnder(Normalize(r), full)).ToList();
    }

    /// <summary>
    /// The folders to open for paths dropped on the program or passed on its command line: each
    /// dropped folder, and the folder of each dropped song file. <c>Catalogs</c> holds only the
    /// folders dropped as such, which make a library by themselves.
    /// </summary>
    public static (List<string> Folders, List<string> Catalogs) DroppedFolders(IEnumerable<string> paths)
    {
        var folders = new List<string>();
        var catalogs = new List<string>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                var folder = Normalize(path);
                AddOnce(folders, folder);
                AddOnce(catalogs, folder);
            }
            else if (File.Exists(path) && LibraryScanner.IsLibraryFile(path))
            {
                AddOnce(folders, FolderOf(Path.GetFullPath(path)));
            }
        }
        return (folders, catalogs);
    }

    /// <summary>The dropped paths that are files (the songs chosen), not folders.</summary>
    public static List<string> OpenedFiles(IEnumerable<string> paths) => paths.Where(File.Exists).ToList();

    /// <summary>A new playlist's suggested name: the folder the opened files share, else empty.</summary>
    public static string PlaylistName(IEnumerable<string> paths)
    {
        var folders = OpenedFiles(paths).Select(f => FolderOf(Path.GetFullPath(f)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return folders.Count == 1 ? Path.GetFileName(folders[0]) : "";
    }

    private static void AddOnce(List<string> list, string folder)
    {
        if (!list.Contains(folder, StringComparer.OrdinalIgnoreCase)) list.Add(folder);
    }
}
