using ZALNEVIK.Core.Data;

namespace ZALNEVIK.Core.Library;

/// <summary>One folder of the tree: its songs counted with those of every subfolder.</summary>
public sealed record FolderNode(string Path, string Name, int Count, int Total, IReadOnlyList<FolderNode> Children);

/// <summary>The library's folder tree, built from the per-folder song counts and the roots.</summary>
public static class FolderTree
{
    /// <summary>One node per root, each with the subfolders that hold songs, sorted by name.</summary>
    public static IReadOnlyList<FolderNode> Build(IReadOnlyList<FolderCount> counts, IReadOnlyList<string> roots) =>
        roots.Select(r => Node(LibraryPaths.Normalize(r), counts.Where(c => LibraryPaths.IsSameOrUnder(c.Folder, r)).ToList(), true))
            .ToList();

    /// <summary>Folders holding songs outside every root, topmost only.</summary>
    public static List<string> OutsideRoots(IReadOnlyList<FolderCount> counts, IReadOnlyList<string> roots)
    {
        var outside = counts.Select(c => c.Folder)
            .Where(f => !roots.Any(r => LibraryPaths.IsSameOrUnder(f, r)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return outside.Where(f => !outside.Any(o => LibraryPaths.IsUnder(f, o))).ToList();
    }

    private static FolderNode Node(string path, List<FolderCount> below, bool root)
    {
        var children = below
            .Where(c => LibraryPaths.IsUnder(c.Folder, path))
            .GroupBy(c => System.IO.Path.Combine(path, System.IO.Path.GetRelativePath(path, c.Folder)
                .Split(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)[0]),
                StringComparer.OrdinalIgnoreCase)
            .Select(g => Node(g.Key, g.ToList(), false))
            .OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        string name = System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(path));
        return new FolderNode(path, root || name.Length == 0 ? path : name,
            below.Sum(c => c.Count), below.Sum(c => c.Total), children);
    }
}
