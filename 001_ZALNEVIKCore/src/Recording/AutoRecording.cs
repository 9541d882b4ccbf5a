namespace ZALNEVIK.Core.Recording;

/// <summary>
/// Decides whether an automatic recording is worth keeping.
/// </summary>
public static class AutoRecording
{
    // Quota minima del brano che una registrazione deve coprire per essere tenuta
    public const double MinShare = 0.5;

    // Tiene la registrazione solo se dura più di metà del brano; con durata sconosciuta la tiene sempre
    public static bool Keep(TimeSpan recorded, long songMs) => songMs <= 0 || recorded.TotalMilliseconds > songMs * MinShare;
}
