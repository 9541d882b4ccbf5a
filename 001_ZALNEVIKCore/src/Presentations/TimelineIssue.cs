namespace ZALNEVIK.Core.Presentations;

/// <param name="SlideIndex">0-based among the <see cref="PresentationData.Slides"/>.</param>
/// <param name="FromMs">Where the issue starts on the timeline.</param>
/// <param name="ToMs">Where it ends.</param>
/// <param name="SongKey">The song key the issue names, if any.</param>
public sealed record TimelineIssue(TimelineIssueKind Kind, int SlideIndex, long FromMs, long ToMs,
    string? SongKey = null);

/// <summary>
/// A presentation's timeline: per-slide start times, the durations behind them, and the issues found.
/// </summary>
/// <param name="Starts">Where each slide starts, in slide order.</param>
/// <param name="Durations">How long each slide runs.</param>
/// <param name="Issues">The issues found.</param>
public sealed record TimelineLayout(
    IReadOnlyList<long> Starts,
    IReadOnlyList<long> Durations,
    IReadOnlyList<TimelineIssue> Issues);
