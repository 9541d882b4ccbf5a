/*
 * Immutable records carry quiz state: one player's standing, and a challenge snapshot whose play
 * status is derived from its own fields.
 */
using System.Collections.Generic;

namespace ZALNEVIK.Core.Quiz;

public sealed record QuizMe(string Name, int Points, int Lives, int? OutAt, int Position, int? Choice, bool? Right, int Gained, int? Side, int? Pending = null);

public sealed record QuizChallenge(IReadOnlyList<string> Names, IReadOnlyList<long> ClockMs, int Turn, int Step, QuizQuestion Question, IReadOnlyList<int> Off, bool Right, int? Winner, bool Waiting = false, bool Countdown = false)
{
    /// <summary>
    /// True only with a question present, Right false and no Winner; either a right answer or a
    /// recorded winner makes it false.
    /// </summary>
    public bool Running => Question is not null && !Right && Winner is null;
}
