namespace ZALNEVIK.Core.Quiz;

/// <summary>The game phase the operator is running.</summary>
public enum QuizPhase
{
    /// <summary>
    /// Off means no game is running.
    /// </summary>
    Off,
    Registration,
    Starting,
    Question,
    Answer,
    Ranking,
    ChallengeStart,
    Challenge,
    ChallengeOver,
    Podium,
}
