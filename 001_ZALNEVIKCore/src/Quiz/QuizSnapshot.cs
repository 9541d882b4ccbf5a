/*
 * Immutable record holding the quiz state the UI reads, with computed flags deriving what the UI
 * shows and whether the quiz may advance.
 */
using System.Collections.Generic;

namespace ZALNEVIK.Core.Quiz;

/// <summary>UI'ın tek okuyacağı resim.</summary>
public sealed record QuizSnapshot(
    QuizPhase Phase,
    bool Auto,
    QuizRules Rules,
    int Index,           // 0 tabanlı; gösterimlerde +1
    int Count,
    long RemainingMs,
    QuizQuestion Question,
    int Answered,
    int Alive,           // kayıtlıların içinde elenmeyen
    IReadOnlyList<int> Choices,
    IReadOnlyList<string> Names,
    IReadOnlyList<QuizRank> Ranking,
    int ChallengeCount = 0,
    QuizChallenge? Challenge = null,
    bool Paused = false)
{
    public bool IsOn => Phase != QuizPhase.Off;

    /// <summary>
    /// Needs both at least two challengers and two ranked entries; ChallengeCount 3 with a single
    /// ranking entry still gives false.
    /// </summary>
    public bool HasChallenge => ChallengeCount >= 2 && Ranking.Count >= 2;

    /// <summary>
    /// True only during the Answer phase while time remains; at RemainingMs 0 it reads as stopped.
    /// </summary>
    public bool WheelRunning => Phase == QuizPhase.Answer && RemainingMs > 0;

    /// <summary>Bir sonrakine geçilebilir mi? Sıra içindeki her aşamanın kendi koşulu var.</summary>
    public bool CanNext => !Paused && Phase switch
    {
        QuizPhase.Registration => Names.Count > 0,
        QuizPhase.Answer or QuizPhase.Ranking
            or QuizPhase.ChallengeStart or QuizPhase.ChallengeOver => true,
        QuizPhase.Challenge => Challenge?.Waiting == true,
        _ => false,
    };
}
