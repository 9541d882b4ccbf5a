namespace ZALNEVIK.Core.Data;

/// <summary>
/// The battle's phase, in its fixed order:
/// off -> registration -> running -> voting -> closed -> results.
/// </summary>
public static class BattlePhase
{
    /// <summary>
    /// These are plain strings, so nothing here enforces the order or rejects an unknown phase.
    /// </summary>
    public const string Off = "off";

    public const string Registration = "registration";

    public const string Running = "running";

    public const string Voting = "voting";

    public const string Closed = "closed";

    public const string Results = "results";
}
