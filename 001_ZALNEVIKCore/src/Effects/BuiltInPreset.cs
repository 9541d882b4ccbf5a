/*
 * Pairs a preset id with a settings factory; its display name is looked up from the id on each
 * read.
 */
namespace ZALNEVIK.Core.Effects;

public sealed record BuiltInPreset(string Id, Func<VoiceFxSettings> Create)
{
    public string Name => VoiceFxPresets.NameOf(Id);
}
