namespace ZALNEVIK.Core.Quiz;

/// <summary>
/// Which question formats from the file.
/// </summary>
public enum QuizFormat
{
    /// <summary>
    /// Mixed draws from every format; the others keep only one.
    /// </summary>
    Mixed,
    Audio,
    Midi,
    Video,
}
