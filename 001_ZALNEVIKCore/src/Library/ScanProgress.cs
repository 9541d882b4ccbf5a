namespace ZALNEVIK.Core.Library;

/// <summary>
/// A scan's progress: the phase, files done so far, the total (0 while still counting) and the
/// file being looked at, if any.
/// </summary>
public sealed record ScanProgress(ScanPhase Phase, int Processed, int Total, string? Path);
