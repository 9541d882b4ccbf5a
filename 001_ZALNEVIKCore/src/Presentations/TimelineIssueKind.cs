namespace ZALNEVIK.Core.Presentations;

/// <summary>What is wrong with a timeline, in soft, non-blocking terms.</summary>
public enum TimelineIssueKind
{
    /// <summary>A video cut shorter or longer than its source.</summary>
    VideoShortened,
    /// <summary>The music is longer than the slides — play-once songs end early.</summary>
    Overfull,
    /// <summary>The slides are longer than the music — songs leave black.</summary>
    Underfull,
    /// <summary>The timeline has no music at all.</summary>
    MissingSong,
}
