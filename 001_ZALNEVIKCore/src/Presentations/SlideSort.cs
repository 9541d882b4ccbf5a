namespace ZALNEVIK.Core.Presentations;

/// <summary>How the library folder's slides are ordered in the editor.</summary>
public enum SlideSort
{
    /// <summary>Alphabetical by file name.</summary>
    Name,
    /// <summary>Oldest first, by creation time.</summary>
    Created,
    /// <summary>Oldest first, by last-modified time.</summary>
    Modified,
    /// <summary>Ascending numeric file name — 1 … 99, not 1 … 9, 10, 11.</summary>
    Numeric,
}
