namespace ZALNEVIK.App.Services;

/// <summary>
/// Random order without repeats: every item comes once before any comes again. The items may
/// change between calls; the ones already drawn are remembered by id.
/// </summary>
public sealed class ShuffleBag
{
    private readonly HashSet<long> _drawn = [];
    private long? _last;

    /// <summary>The next item, or null when there are none.</summary>
    public long? Next(IEnumerable<long> itemIds)
    {
        var items = itemIds.Distinct().ToList();
        if (items.Count == 0) return null;
        var left = items.Where(id => !_drawn.Contains(id)).ToList();
        if (left.Count == 0)
        {
            // A new round; the item just drawn does not open it, unless it is the only one.
            _drawn.Clear();
            left = items.Count > 1 ? items.Where(id => id != _last).ToList() : items;
        }
        var next = left[Random.Shared.Next(left.Count)];
        _drawn.Add(next);
        _last = next;
        return next;
    }

    /// <summary>A random start that leaves at least <paramref name="tailMs"/> to play; zero for a shorter song.</summary>
    public static long RandomStartMs(long durationMs, long tailMs, Random random) =>
        durationMs > tailMs ? random.NextInt64(durationMs - tailMs) : 0;
}
