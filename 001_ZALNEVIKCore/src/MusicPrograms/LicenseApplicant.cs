namespace ZALNEVIK.Core.MusicPrograms;

/// <summary>Who applies for the music licence: the venue itself or the music manager.
/// Stored by name in the program record.</summary>
public enum LicenseApplicant
{
    Venue,
    Manager,
}
