namespace ZALNEVIK.Core.Effects;

/// <summary>
/// A named voice processing preset.
/// </summary>
public sealed class VoiceFxPreset
{
    /// <summary>
    /// Empty by default, never null unless it is set.
    /// </summary>
    public string Name { get; set; } = "";
    public VoiceFxSettings Settings { get; set; } = new();
}
