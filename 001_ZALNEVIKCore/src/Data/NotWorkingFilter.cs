namespace ZALNEVIK.Core.Data;

/// <summary>Filter for the "Not working" dialog: all, only working, only not working.</summary>
public enum NotWorkingFilter
{
    /// <summary>
    /// All is member zero, so it is the default filter.
    /// </summary>
    All,
    OnlyWorking,
    OnlyNotWorking,
}
