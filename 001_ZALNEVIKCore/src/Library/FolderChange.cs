namespace ZALNEVIK.Core.Library;

/// <summary>
/// A folder under a watched root that changed, and whether its subfolders count too.
/// </summary>
public readonly record struct FolderChange(string Folder, bool Recursive);
