namespace ZALNEVIK.Core.Data;

/// <summary>The stats tab's period units.</summary>
public enum StatsUnit
{
    /// <summary>
    /// Months is member zero, so it is the default unit.
    /// </summary>
    Months,
    Years,
}
