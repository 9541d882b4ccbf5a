namespace ZALNEVIK.Core.Data;

/// Κριτήρια αναζήτησης στη βιβλιοθήκη τραγουδιών, με σελιδοποίηση.
public sealed record SongQuery(string? Text = null, bool OnlyWithLyrics = true,
    NotWorkingFilter NotWorking = NotWorkingFilter.All, FormatFilter Format = FormatFilter.All,
    bool IncludeMissing = false, int Limit = 500, int Offset = 0, string? Folder = null,
    bool Fuzzy = false, bool IncludeSubfolders = true);
