namespace ZALNEVIK.Core.Presentations;

/// <summary>
/// Slides whose files have moved: <see cref="Apply"/> finds files of the same name under a folder
/// and points the slides at them.
/// </summary>
public static class Relink
{
    /// <summary>
    /// Repoints every slide whose file is missing, wherever one of that name is under
    /// <paramref name="folder"/> (searched recursively) — the candidate whose tail shares the most
    /// path segments with the old one, so <c>Photos\a.png</c> gets the folder's own
    /// <c>Photos\a.png</c> over its <c>Shared\a.png</c>.
    /// Returns how many were repointed.
    /// </summary>
    public static int Apply(IEnumerable<Slide> slides, string folder)
    {
        // Only file slides whose path no longer exists are considered. Slides that still resolve
        // are never moved.
        var missing = slides.Where(s => s.IsFile && !File.Exists(s.Path)).ToList();
        if (missing.Count == 0 || !Directory.Exists(folder))
            return 0;

        var byName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        // The whole tree is indexed once by file name, so each missing slide costs a lookup
        // instead of a fresh search. Folders that can't be read are skipped instead of throwing.
        foreach (var path in Directory.EnumerateFiles(folder, "*", options))
        {
            var name = Path.GetFileName(path);
            if (!byName.TryGetValue(name, out var list))
                byName[name] = list = [];
            list.Add(path);
        }

        var repointed = 0;
        foreach (var s in missing)
        {
            if (!byName.TryGetValue(Path.GetFileName(s.Path), out var candidates))
                continue;

            // MaxBy keeps the first candidate on a tie, so among equally good matches the one
            // found first in enumeration order wins.
            s.Path = candidates.MaxBy(c => CommonTail(c, s.Path));
            repointed++;
        }
        return repointed;
    }

    /// <summary>How many trailing path segments two paths share, compared case-insensitively.</summary>
    private static int CommonTail(string a, string b)
    {
        var x = a.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        var y = b.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        var n = 0;
        // The comparison walks from the file name back toward the root. For "D:\Photos\a.png" and
        // "E:\x\Photos\a.png" the result is 2.
        while (n < x.Length && n < y.Length && string.Equals(x[^(n + 1)], y[^(n + 1)], StringComparison.OrdinalIgnoreCase))
            n++;
        return n;
    }
}
