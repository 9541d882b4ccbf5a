namespace ZALNEVIK.Core.I18n;

/// <summary>Interface language, Italian first.</summary>
public enum Lng
{
    /// <summary>
    /// It is member zero, so a default Lng is Italian.
    /// </summary>
    It,
    En,
    De,
    Es,
    Zh,
    Hr,
    Sl,
    Fr,
}
