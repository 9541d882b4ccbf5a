namespace ZALNEVIK.Core.Library;

/// <summary>
/// What a scan did: files found, rows added, updated and left unchanged, rows newly marked
/// missing, unreadable files, and how long it took.
/// </summary>
public sealed record ScanResult(int Total, int Added, int Updated, int Unchanged, int Missing, int Errors, TimeSpan Elapsed);
