namespace ZALNEVIK.Core.Presentations;

/// <summary>The lyrics screen area. Full = the whole TV screen.</summary>
public enum LyricsArea { Bottom, Top, Full }
