using System.Collections.Generic;
using System.Linq;

namespace ZALNEVIK.Core.Library;

// What the library knows about its artists.
//
// A tagged artist is taken as confirmed. A filename of the form "a - b" pairs
// its two parts as partners of each other, whichever of the two is the artist.
public sealed class KnownArtists
{
    private readonly HashSet<string> _tagged;
    private readonly Dictionary<string, HashSet<string>> _partners =
        new(StringComparer.OrdinalIgnoreCase);

    public KnownArtists(IEnumerable<string> tagArtists, IEnumerable<string> paths)
    {
        // Tag names are trimmed and compared ignoring case, matching how partner keys are
        // compared.
        _tagged = new HashSet<string>(tagArtists.Select(a => a.Trim()), StringComparer.OrdinalIgnoreCase);

        foreach (string path in paths)
        {
            // A path whose cleaned name does not split into two parts adds no partners.
            if (FilenameMetadata.Split(FilenameMetadata.CleanName(path))
                is (string artist, string title))
            {
                // Both directions are recorded, so a part scores the same whether it stood first
                // or second.
                Partners(artist).Add(title);
                Partners(title).Add(artist);
            }
        }
    }

    /// <summary>
    /// Creates and stores an empty set on first use, so later adds for the same part reach the same
    /// set.
    /// </summary>
    private HashSet<string> Partners(string part) =>
        _partners.TryGetValue(part, out HashSet<string>? set)
            ? set
            : _partners[part] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // How much to trust that a part of a filename really is an artist's name:
    // a tagged name beats everything, a name with two or more distinct partners
    // scores its partner count, and anything else scores zero.
    internal int Score(string part)
    {
        // A match on the tag beats any partner count outright.
        if (_tagged.Contains(part))
        {
            return int.MaxValue;
        }
        // A single partner scores zero, so one filename alone never makes a name trusted; two
        // distinct partners score 2.
        return _partners.TryGetValue(part, out HashSet<string>? partners) && partners.Count >= 2
            ? partners.Count
            : 0;
    }
}
