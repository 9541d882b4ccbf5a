namespace ZALNEVIK.Core.Presentations;

/// <summary>
/// How a show slowly moves across a still photo while it shows — the
/// wire <c>AnimatedMotion</c> value of the program. Pan glides edge to
/// edge along one axis; zoom eases the whole image in or out as it fills
/// the screen. None is a still on screen.
///
/// The wire numbering is frozen.
/// </summary>
public enum SlideMotion
{
    /// <summary>
    /// Explicit wire numbers; new motions take the next free number and existing ones never change.
    /// </summary>
    None = 0,
    PanRight = 1,
    PanLeft = 2,
    PanDown = 3,
    PanUp = 4,
    /// <summary>
    /// Plain zooms stay centred, while 7 to 12 add a settling edge.
    /// </summary>
    ZoomIn = 5,
    ZoomOut = 6,
    /// <summary>Zoom in, settling toward the right edge.</summary>
    ZoomInRight = 7,
    /// <summary>Zoom in, settling toward the left edge.</summary>
    ZoomInLeft = 8,
    /// <summary>Zoom in, settling toward the bottom edge.</summary>
    ZoomInDown = 9,
    /// <summary>Zoom in, settling toward the top edge.</summary>
    ZoomInUp = 10,
    /// <summary>Zoom out, settling toward the right edge.</summary>
    ZoomOutRight = 11,
    /// <summary>Zoom out, settling toward the left edge.</summary>
    ZoomOutLeft = 12,
}
