namespace ZALNEVIK.Core.Presentations;

/// <summary>
/// How a batch of slides is lined up by "Sort by": name (case-insensitive), numeric
/// (leading integer per name, ties case-insensitive name), created, modified. Slides that aren't
/// files travel with the file after them.
/// </summary>
public static class SlideOrder
{
    /// <summary>The slides, lined up by <paramref name="by"/>.</summary>
    public static List<Slide> Sort(IReadOnlyList<Slide> slides, SlideSort by)
    {
        // Each group ends with a file and holds the slides before it that aren't files; the group
        // is ordered by that file. Slides after the last file stay at the end.
        var groups = new List<List<Slide>>();
        var held = new List<Slide>();
        foreach (var s in slides)
        {
            held.Add(s);
            if (s.IsFile)
            {
                // The list just filled is handed to the group and then replaced rather than
                // cleared, so each group keeps its own slides.
                groups.Add(held);
                held = [];
            }
        }

        // Created and Modified read the file system on every comparison, so a file that can't be
        // found returns the fallback time the platform gives for it.
        IComparer<Slide> cmp = by switch
        {
            SlideSort.Created => Comparer<Slide>.Create((a, b) =>
                File.GetCreationTime(a.Path).CompareTo(File.GetCreationTime(b.Path))),
            SlideSort.Modified => Comparer<Slide>.Create((a, b) =>
                File.GetLastWriteTime(a.Path).CompareTo(File.GetLastWriteTime(b.Path))),
            SlideSort.Numeric => Comparer<Slide>.Create((a, b) => CompareNumeric(Name(a), Name(b))),
            _ => Comparer<Slide>.Create((a, b) => CompareName(Name(a), Name(b))),
        };

        // Only the file ending each group is compared, and the leftover slides that aren't files
        // are added after every group.
        return groups.OrderBy(g => g[^1], cmp).SelectMany(g => g).Concat(held).ToList();
    }

    private static string Name(Slide s) => Path.GetFileName(s.Path ?? "");

    private static int CompareName(string a, string b) =>
        string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// The integer from the leading digits orders first (zero padding aside — ties fall back to the
    /// name compare); a name with no leading digit orders after one with some.
    /// </summary>
    public static int CompareNumeric(string a, string b)
    {
        var da = LeadingDigits(a);
        var db = LeadingDigits(b);
        // When either name has no leading digits, a name with digits goes first, and two names
        // without digits fall back to the name order.
        if (da.Length == 0 || db.Length == 0)
            return da.Length == db.Length ? CompareName(a, b) : da.Length == 0 ? 1 : -1;

        var na = da.TrimStart('0');
        var nb = db.TrimStart('0');
        // With zeros trimmed, a longer run of digits means a bigger number, so "10" sorts after
        // "9" without being parsed and runs of any length can't overflow. "007" and "7" tie and
        // then go to the name compare.
        var cmp = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
        return cmp == 0 ? CompareName(a, b) : cmp;
    }

    private static string LeadingDigits(string s)
    {
        var i = 0;
        while (i < s.Length && char.IsAsciiDigit(s[i]))
            i++;
        return s[..i];
    }
}
