namespace ZALNEVIK.Core.Lyrics;

/// <summary>
/// One timed piece of lyrics (a syllable, a word or a whole line): its time in ms and its text.
/// <paramref name="IsLineBreak"/> ends the line after this item; <paramref name="DurationMs"/> is how
/// long its highlight lasts; <paramref name="Voices"/> is a bit mask of the duet voices singing it
/// (1, 2, 4, 8), 0 for none (see <see cref="DuetColors.Slot"/>).
/// </summary>
public sealed record SyltLyricItem(string Id, long Timestamp, string Text, bool IsLineBreak, int DurationMs, int Voices);

/// <summary>A lyric line as the stage shows it: its items, when it starts and its joined text.</summary>
public sealed record LyricLineData(IReadOnlyList<SyltLyricItem> Items, long StartTime, string Text);

/// <summary>A chord tag on a line: the character of <see cref="LyricLineData.Text"/> it stands over and the chord's index.</summary>
public sealed record PlacedChord(int CharIndex, int ChordIndex);

/// <summary>The chord sounding outside every line's window and the one after it (-1 for none).</summary>
public sealed record InstrumentalChords(int Current, int Next);

/// <summary>
/// What a song's lyrics reading found: title and artist when the tags name them, the timed items
/// (never null), where they came from, and chord names at their times in ms (SYLT chord frames).
/// </summary>
public sealed record ParsedLyricsResult(
    string? Title,
    string? Artist,
    IReadOnlyList<SyltLyricItem>? Items,
    LyricsSource Source,
    IReadOnlyList<(long Tick, string Name)>? Chords)
{
    public IReadOnlyList<SyltLyricItem> Items { get; init; } = Items ?? [];
}
