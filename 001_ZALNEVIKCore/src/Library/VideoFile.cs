namespace ZALNEVIK.Core.Library;

/// <summary>Video songs: the file extensions that make a song a video.</summary>
public static class VideoFile
{
    public static readonly string[] Extensions = [".mp4", ".m4v", ".mov", ".mkv", ".webm", ".avi", ".wmv"];

    public static bool IsVideoPath(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>SQL condition on the path column: "(path LIKE '%.mp4' OR ...)".</summary>
    public static string SqlCondition(string pathColumn) => "(" + string.Join(" OR ", Extensions.Select(e => pathColumn + " LIKE '%" + e + "'")) + ")";
}
