namespace ZALNEVIK.Core.Library;

/// <summary>
/// A batch of filesystem changes delivered by the Watcher, one entry per changed folder in
/// <see cref="Folders"/>.
///
/// When <see cref="FullScan"/> is set, the batch should not be trusted as complete and the
/// receiver should fall back to a full sweep instead.
/// </summary>
public sealed record WatcherBatch(IReadOnlyList<FolderChange> Folders, bool FullScan);
