namespace ZALNEVIK.Core.Settings;

/// <summary>
/// Channel routing for voice effects
/// </summary>
public static class VoiceFxChannels
{
    /// <summary>
    /// Const values compile into callers, so renumbering requires rebuilding them.
    /// </summary>
    public const int Both = 0;
    public const int Left = 1;
    public const int Right = 2;
}
