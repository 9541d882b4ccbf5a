/*
 * Holds one presentation's id, optional linked playlist id, update time and name.
 */
namespace ZALNEVIK.Core.Presentations;

public sealed class PresentationInfo
{
    public long Id { get; init; }
    public long? PlaylistId { get; init; }
    public long UpdatedAt { get; init; }
    public string Name { get; set; } = "";
}
