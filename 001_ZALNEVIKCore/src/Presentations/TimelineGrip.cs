namespace ZALNEVIK.Core.Presentations;

/// <summary>Which part of a timeline clip the pointer landed on.</summary>
public enum TimelineGrip
{
    /// <summary>Not on a clip.</summary>
    None,
    /// <summary>Inside a clip but not on an edge — move it.</summary>
    Body,
    /// <summary>On the left edge — trim its start.</summary>
    Start,
    /// <summary>On the right edge — trim its end.</summary>
    End,
}
