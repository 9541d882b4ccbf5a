namespace ZALNEVIK.Core.Quiz;

/// <summary>Le regole di una partita, con i relativi valori di default.</summary>
public sealed record QuizRules(
    QuizMode Mode = QuizMode.Points,
    int Lives = 3,
    int QuestionSeconds = 20,
    int JoinMinutes = 3,
    int StartSeconds = 10,
    int WheelSeconds = 5,
    // Sfida: secondi per quesito e secondi di penalità.
    int ChallengeSeconds = 30,
    int PenaltySeconds = 3);
