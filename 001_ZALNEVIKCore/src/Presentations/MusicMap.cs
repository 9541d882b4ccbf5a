using System.Collections.Generic;

namespace ZALNEVIK.Core.Presentations;

/// <summary>
/// The songs' presentations: where each part starts, within the whole show.
/// The points that move every presentation live here alone — each part is rigid
/// inside, so where anything lands within it comes out of its span.
/// </summary>
public sealed record MusicSong(string Key, SongSpan Span);

/// <summary>
/// The start of each part and the end of the last one, on the presentation clock.
/// </summary>
public sealed class MusicMap
{
    private readonly long[] _starts;
    private readonly IReadOnlyList<MusicSong> _songs;

    public MusicMap(IReadOnlyList<MusicSong> songs, long crossfadeMs, long startMs = 0)
    {
        _songs = songs;
        _starts = new long[songs.Count];
        if (songs.Count > 0)
            StartMs = _starts[0] = startMs;     //  The map doesn't start at zero: the presentation's own start does

        for (int i = 1; i < songs.Count; i++)
        {
            long dur = songs[i - 1].Span.PlayMs;

            //  Two parts crossfade, they don't overlap: the second one starts crossfadeMs
            //  before the first one ends, so the player runs them together across
            //  the junction.
            _starts[i] = _starts[i - 1] + dur - Math.Min(crossfadeMs, Math.Min(dur, songs[i].Span.PlayMs));
        }

        EndMs = songs.Count > 0 ? _starts[^1] + songs[^1].Span.PlayMs : 0;
    }

    public static MusicMap Empty { get; } = new([], 0);

    /// <summary>Where the map actually starts: not zero when the presentation starts in the middle.</summary>
    public long StartMs { get; }
    public long EndMs { get; }
    public IReadOnlyList<MusicSong> Songs => _songs;
    public long StartOf(int index) => _starts[index];
    public long EndOf(int index) => _starts[index] + _songs[index].Span.PlayMs;

    /// <summary>A song-local moment within its part, as presentation-clock ms.</summary>
    public long ToPresentation(int index, double songMs)
    {
        SongSpan span = _songs[index].Span;
        // Song time runs at Speed: 4000 ms past the span start at speed 2 is 2000 presentation ms.
        return _starts[index] + (long)Math.Round((songMs - span.StartMs) / span.Speed);
    }

    /// <summary>A song-local moment by part key. Null when that part isn't in the show.</summary>
    public long? ToPresentation(string key, double songMs)
    {
        // The first part with the key wins when a key repeats.
        for (int i = 0; i < _songs.Count; i++)
            if (_songs[i].Key == key)
                return ToPresentation(i, songMs);
        return null;
    }

    /// <summary>
    /// A presentation moment back as (key, songMs) for the song repository.
    /// Null when it falls outside the map.
    /// </summary>
    public (string Key, double SongMs)? ToSong(long presentationMs)
    {
        if (SongAt(presentationMs) is not var (index, songMs))
            return null;
        return (_songs[index].Key, songMs);
    }

    /// <summary>Which part holds a presentation moment, and its song-local position. Null outside every part.</summary>
    public (int Index, double SongMs)? SongAt(long presentationMs)
    {
        // EndMs is counted in: the last part's end moment still maps to it.
        if (_songs.Count == 0 || presentationMs < StartMs || presentationMs > EndMs)
            return null;
        int i = _songs.Count - 1;
        // Searches from the end down; StartMs equals the first start, so the loop stops at index 0
        // at the latest.
        while (_starts[i] > presentationMs)
            i--;                //  The overlap: the second part starts before the first one ends, who holds is later
        SongSpan span = _songs[i].Span;
        return (i, span.StartMs + (presentationMs - _starts[i]) * span.Speed);
    }

    /// <summary>The readouts' place for the player's position within its current part.</summary>
    public long? FromPlayer(int index, string key, double songMs)
    {
        // A stale index or a key that no longer matches gives null, not someone else's position.
        if (index < 0 || index >= _songs.Count || _songs[index].Key != key) return null;     //  Not right now
        return ToPresentation(index, songMs);
    }
}
