namespace ZALNEVIK.Core.Data;

/// <summary>The queue's statuses: values are read from and written to the server.</summary>
public static class QueueStatus
{
    /// <summary>
    /// These strings are the server's values, and changing one breaks reading and writing queue
    /// entries.
    /// </summary>
    public const string Pending = "pending";

    public const string Approved = "approved";

    public const string Playing = "playing";

    public const string Done = "done";

    public const string Rejected = "rejected";
}

/// <summary>The track's kind in rotation.</summary>
public enum SongKind
{
    /// <summary>
    /// None is member zero and therefore the default kind.
    /// </summary>
    None,
    Sylt,
    UsltLrc,
    UsltPlain,
    Lyrics3,
    LrcFile,
    Cdg,
    Kar,
    Kfn,
    Mkf,
    Video,
}

/// <summary>The reason a queued song was rejected or removed.</summary>
public static class RejectReason
{
    public const string Name = "name";

    public const string Song = "song";

    public const string Other = "other";

    public const string Removed = "removed";
}
