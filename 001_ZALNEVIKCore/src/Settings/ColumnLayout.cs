namespace ZALNEVIK.Core.Settings;

/// <summary>
/// One column of the library grid: its width (a weight for a star column,
/// pixels otherwise), whether it is a star column, and its position.
/// </summary>
public sealed record ColumnLayout {
    /// <summary>
    /// A weight when Star is true, a pixel width otherwise.
    /// </summary>
    public double Width { get; init; }
    public bool Star { get; init; }
    public int Order { get; init; }
}
