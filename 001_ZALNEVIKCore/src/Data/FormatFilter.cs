namespace ZALNEVIK.Core.Data;

/// <summary>Format facet: which songs to show, all of them or only one kind.</summary>
public enum FormatFilter
{
    All,
    Audio,
    Midi,
    Video,
}

/// <summary>
/// The pitch the app applies to its rows, addressed by row id.
/// </summary>
public interface IPitchRows
{
    /// The row's pitch, or null for a row it does not own.
    int? GetPitch(long rowId);

    /// <summary>
    /// Sets the row's pitch. Only changes that are accepted raise PitchChanged.
    /// </summary>
    void SetPitch(long rowId, int pitch);

    /// Fired on every accepted pitch change with the row and its new value.
    event Action<long, int> PitchChanged;
}
