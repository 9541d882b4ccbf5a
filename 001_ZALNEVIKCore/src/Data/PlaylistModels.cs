/*
 * Plain data for playlists: PlaylistInfo describes one list, and PlaylistEntry ties one list row
 * to its song, with Pitch change notifications inherited from PitchedEntry.
 */
namespace ZALNEVIK.Core.Data;

/// Μία λίστα τραγουδιών.
public sealed class PlaylistInfo
{
    public long Id { get; init; }
    /// <summary>
    /// Name is the only property here that can change after construction.
    /// </summary>
    public string Name { get; set; } = "";
    public bool IsShared { get; init; }
    public string? SingersDay { get; init; }

    /// <summary>
    /// A list counts as a singers' list exactly when SingersDay is set.
    /// </summary>
    public bool IsSingers => SingersDay is not null;

    public bool IsBackground { get; init; }

    public long CreatedAt { get; init; }
    public long UpdatedAt { get; init; }
    /// Πόσα τραγούδια έχει.
    public int ItemCount { get; init; }
    public bool HasProgram { get; init; }
}

/// Μία γραμμή λίστας με το τραγούδι της.
public sealed class PlaylistEntry : PitchedEntry
{
    public long ItemId { get; init; }
    public long PlaylistId { get; init; }
    /// <summary>
    /// Starts as an empty SongListItem rather than null.
    /// </summary>
    public SongListItem Song { get; init; } = new();
    public int OrderIndex { get; init; }
    /// Πότε προστέθηκε.
    public long AddedAt { get; init; }
}
