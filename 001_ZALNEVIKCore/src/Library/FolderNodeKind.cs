namespace ZALNEVIK.Core.Library;

/// <summary>
/// 文件夹树节点类型。
/// </summary>
public enum FolderNodeKind
{
    /// <summary>
    /// Zero is the default, so an unset kind means Folder.
    /// </summary>
    Folder = 0,
    /// <summary>
    /// Catch-all group for items in no folder.
    /// </summary>
    Others = 1
}
