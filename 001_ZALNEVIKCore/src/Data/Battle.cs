namespace ZALNEVIK.Core.Data;

/// <summary>
/// Stato di una sfida online.
/// </summary>
public sealed class BattleState
{
    /// <summary>
    /// Starts as "off" unless set when the object is created.
    /// </summary>
    public string Phase { get; init; } = "off";
    public int MaxEntries { get; init; }
    public long Deadline { get; init; }
    public long RevealAt { get; init; }
    public bool ResultsSent { get; init; }
    /// <summary>True significa limitare la partecipazione verificando l'indirizzo IP di ciascun utente. False, no.</summary>
    public bool CheckIp { get; init; } = true;
}

/// <summary>Riga della classifica. Position e' il posto, con i pari merito.</summary>
public sealed class BattleRank
{
    /// <summary>
    /// Never null unless it is set to null when the object is created.
    /// </summary>
    public QueueEntry Entry { get; init; } = new();
    /// <summary>
    /// Tied entries share the same Position value.
    /// </summary>
    public int Position { get; init; }
    public int Stars { get; init; }
    public int Threes { get; init; }
    public int Twos { get; init; }
    public int Ones { get; init; }
}
