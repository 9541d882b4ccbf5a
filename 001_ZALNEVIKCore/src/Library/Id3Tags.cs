namespace ZALNEVIK.Core.Library;

/// <summary>The tags of a file: texts, comment and cover.</summary>
public sealed class Id3Tags
{
    public const string UserTextPrefix = "TXXX:";

    /// <summary>The text tags, in order.</summary>
    public OrderedDictionary<string, string> Texts { get; } = new(StringComparer.Ordinal);

    public string Comment { get; set; } = "";

    private Id3Picture? _cover;

    /// <summary>The file's cover; setting it marks the cover as changed.</summary>
    public Id3Picture? Cover
    {
        get => _cover;
        set
        {
            _cover = value;
            // The flag stays set even when the same picture is assigned again; nothing here clears
            // it.
            CoverChanged = true;
        }
    }

    /// <summary>Set whenever <see cref="Cover"/> is assigned.</summary>
    public bool CoverChanged { get; private set; }

    /// <summary>Sets the cover read from the file without marking it as changed.</summary>
    internal void LoadCover(Id3Picture? cover) => _cover = cover;
}

public sealed class Id3TagException(string message) : Exception(message);
