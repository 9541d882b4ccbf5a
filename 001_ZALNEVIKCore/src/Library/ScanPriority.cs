namespace ZALNEVIK.Core.Library;

/// <summary>
/// Folders the user is looking at while a scan runs, in the order they were raised. The UI adds
/// folders while scan workers poll them, so every member takes the lock.
/// </summary>
public sealed class ScanPriority
{
    private readonly Lock _lock = new();
    private readonly List<string> _folders = [];

    public void Add(string folder)
    {
        lock (_lock) _folders.Add(folder);
    }

    /// <summary>
    /// The folders raised since the cursor <paramref name="seen"/>, oldest first; moves the cursor
    /// past them. A cursor beyond the list (after <see cref="Clear"/>) starts again from the top.
    /// </summary>
    public IEnumerable<string> Since(ref int seen)
    {
        lock (_lock)
        {
            if (seen > _folders.Count) seen = 0;
            var raised = _folders.GetRange(seen, _folders.Count - seen);
            seen = _folders.Count;
            return raised;
        }
    }

    /// <summary>
    /// The root among <paramref name="roots"/> holding the most recently raised folder, so that
    /// root is scanned first; null when no raised folder lies in any of them.
    /// </summary>
    public string? FirstRoot(List<string> roots)
    {
        lock (_lock)
        {
            for (int i = _folders.Count - 1; i >= 0; i--)
            {
                var root = roots.FirstOrDefault(r => LibraryPaths.IsSameOrUnder(_folders[i], r));
                if (root is not null) return root;
            }
            return null;
        }
    }

    public void Clear()
    {
        lock (_lock) _folders.Clear();
    }
}
