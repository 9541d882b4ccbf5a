namespace ZALNEVIK.Core.Library;

/// <summary>Where the scan's progress is: still counting (no total yet) or reading each file.</summary>
public enum ScanPhase { Enumerating, Analyzing }
