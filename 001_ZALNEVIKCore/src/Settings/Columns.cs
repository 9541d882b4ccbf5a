/*
 * Fixed string names for library grid columns, top-bar buttons, QR corners and voice-effect
 * outputs, stored as they are in the settings JSON. AppSettings checks the library-column and
 * top-bar All lists before hiding a column or button, so it ignores names outside them.
 */
namespace ZALNEVIK.Core.Settings;

public static class LibraryColumns {
    public const string Flags = "Flags", Folder = "Folder", FileName = "FileName", Artist = "Artist",
        Title = "Title", Kind = "Kind", Duration = "Duration", Size = "Size";

    public const int Revision = 1;

    /// <summary>Columns the library layout keeps.</summary>
    public static readonly IReadOnlyList<string> All =
        [Flags, Folder, FileName, Artist, Title, Kind, Duration, Size];
}

public static class TopBarButtons {
    public const string Record = "Record", Effects = "Effects", Background = "Background", MusicPrograms = "MusicPrograms",
        ScanLibrary = "ScanLibrary", Screens = "Screens", Settings = "Settings";
    public static readonly IReadOnlyList<string> All =
        [Record, Effects, Background, MusicPrograms, ScanLibrary, Screens, Settings];
    /// <summary>
    /// AppSettings.TopBarHiddenButtons starts as a copy of this list, so these two buttons begin
    /// hidden.
    /// </summary>
    public static readonly IReadOnlyList<string> HiddenByDefault = [ScanLibrary, Settings];
}

public static class QrCorners {
    public const string BottomRight = "BottomRight", BottomLeft = "BottomLeft",
        TopRight = "TopRight", TopLeft = "TopLeft";
    public static readonly IReadOnlyList<string> All = [BottomRight, BottomLeft, TopRight, TopLeft];
    /// <summary>
    /// A corner string outside All is neither top nor left, so it places like BottomRight.
    /// </summary>
    public static bool IsTop(string corner) => corner is TopRight or TopLeft;
    public static bool IsLeft(string corner) => corner is BottomLeft or TopLeft;
}

public static class VoiceFxOutputs {
    public const string Karaoke = "Karaoke", Device = "Device", None = "None";
    public static readonly IReadOnlyList<string> All = [Karaoke, Device, None];
}
