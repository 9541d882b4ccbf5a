namespace ZALNEVIK.Core.Quiz;

public sealed partial class QuizGame
{
    /// <summary>
    /// How far behind a player is, after the decided finalists (whom the first key already
    /// places, so the winner does not change it): by elimination, the lives lost, so whoever
    /// still has more lives ranks first and everyone out ties here for OutAt to order; by points,
    /// nobody is behind.
    /// </summary>
    int Behind(Player p, QuizMode mode, int? winner)
        => mode == QuizMode.Elimination ? _rules.Lives - p.Lives : 0;
}
