namespace ZALNEVIK.Core.Lyrics;

/// <summary>
/// How sung lines dissolve: the animation's length in seconds, the size of the pieces (1 = one
/// letter), how much of the line leaves at once (%), the direction (Up, Down, Left, Right) and the
/// colour the pieces take (Sung or Text).
/// </summary>
public sealed record DissolveOptions(double Seconds, int Size, int Amount, string Direction, string Color)
{
    /// <summary>
    /// How far piece <paramref name="piece"/> of a line is on its way, <paramref name="elapsedMs"/>
    /// after the line left: 0 while it still stands, 1 once it is gone. Amount % of the pieces
    /// leave at once, the others one after another in a scattered order; each takes Amount % of
    /// the seconds, so the last is gone as they end.
    /// </summary>
    public double Progress(int piece, double elapsedMs)
    {
        var share = Math.Clamp(Amount, 1, 100) / 100.0;
        var order = piece * 0.6180339887 % 1;
        return Math.Clamp((elapsedMs / (Seconds * 1000) - Math.Max(0, order - share)) / share, 0, 1);
    }
}

/// <summary>
/// The frame the chords are shown in on the stage, dragged there by the user: its left and top
/// edges, width and height, each a fraction of the stage (0-1).
/// </summary>
public sealed record ChordFrame(double Left, double Top, double Width, double Height)
{
    /// <summary>The smallest width or height a frame keeps.</summary>
    public const double MinSize = 0.05;

    /// <summary>A band across the top of the stage.</summary>
    public static ChordFrame Default { get; } = new(0.05, 0.04, 0.9, 0.16);

    /// <summary>
    /// The frame kept on the stage: width and height between <see cref="MinSize"/> and 1, the
    /// edges moved in so it fits whole, all rounded to 0.001 so tiny drags compare equal.
    /// </summary>
    public ChordFrame Normalize()
    {
        var w = Math.Round(Math.Clamp(Width, MinSize, 1), 3);
        var h = Math.Round(Math.Clamp(Height, MinSize, 1), 3);
        return new(Math.Round(Math.Clamp(Left, 0, 1 - w), 3), Math.Round(Math.Clamp(Top, 0, 1 - h), 3), w, h);
    }
}
