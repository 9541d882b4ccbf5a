namespace ZALNEVIK.Core.Quiz;

/// <summary>
/// Scoring of a quiz.
/// </summary>
public enum QuizMode
{
    /// <summary>
    /// Every team answers every question; the ranking is the score order.
    /// </summary>
    Points,

    /// <summary>
    /// Teams drop out as the game goes on; the survivors stay in play.
    /// </summary>
    Elimination,
}
