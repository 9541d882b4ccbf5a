namespace ZALNEVIK.Core.Lyrics;

/// <summary>Where a song's lyrics come from.</summary>
public enum LyricsSource
{
    /// <summary>
    /// None is member zero, the default when no lyrics are found.
    /// </summary>
    None,
    Sylt,
    UsltLrc,
    UsltPlain,
    Lyrics3,
    LrcFile,
    Midi,
    Kfn,
    Mkf,
}
