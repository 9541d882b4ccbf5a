namespace ZALNEVIK.Core.MusicPrograms;

/// <summary>Frozen 5-state lifecycle, stored in the program record.</summary>
public enum ProgramStatus
{
    /// <summary>
    /// Stored by name or number in the program record, so members must not be reordered or renamed.
    /// </summary>
    Preparing,
    /// <summary>
    /// Only right and left exist for zoom out, so 13 is the next free number.
    /// </summary>
    ToCheck,
    Ready,
    Sent,
    ToFix,
}
