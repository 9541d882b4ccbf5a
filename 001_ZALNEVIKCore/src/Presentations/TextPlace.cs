namespace ZALNEVIK.Core.Presentations;

/// <summary>Where the timeline text sits vertically.</summary>
public enum TextPlace { Top, Center, Bottom }
