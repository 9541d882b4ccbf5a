namespace ZALNEVIK.Core.Quiz;

/// <summary>
/// Which kind of reveal — decides what the question screen shows for
/// each item (ARTIST/TITLE/YEAR/DECADE/COMPLETE).
/// </summary>
public enum QuizKind
{
    Artist,
    Title,
    Year,
    Decade,
    Complete,
    /// <summary>
    /// Other falls outside the five reveals named above.
    /// </summary>
    Other,
}
