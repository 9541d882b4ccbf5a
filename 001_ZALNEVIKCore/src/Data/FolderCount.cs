namespace ZALNEVIK.Core.Data;

/// Πλήθος τραγουδιών ανά φάκελο.
public sealed class FolderCount
{
    /// <summary>
    /// Folder path the counts belong to.
    /// </summary>
    public string Folder { get; init; } = "";
    /// <summary>
    /// Songs counted in this folder.
    /// </summary>
    public int Count { get; init; }
    /// <summary>
    /// Total songs for the folder.
    /// </summary>
    public int Total { get; init; }
}
