namespace ZALNEVIK.Core.Lyrics;

/// <summary>How the lyrics are laid out in time on the stage: their lines, the line being sung, the lead-in and the song info.</summary>
public static class StageLayout
{
    /// <summary>
    /// The items cut into lines after each <see cref="SyltLyricItem.IsLineBreak"/>. A line starts
    /// at its first item; its text is the items' texts joined and trimmed.
    /// </summary>
    public static IReadOnlyList<LyricLineData> GroupIntoLines(IReadOnlyList<SyltLyricItem> items)
    {
        var lines = new List<LyricLineData>();
        var current = new List<SyltLyricItem>();
        void Close()
        {
            if (current.Count == 0) return;
            lines.Add(new LyricLineData(current, current[0].Timestamp, string.Concat(current.Select(i => i.Text)).Trim()));
            current = [];
        }
        foreach (var item in items)
        {
            current.Add(item);
            if (item.IsLineBreak) Close();
        }
        Close();
        return lines;
    }

    /// <summary>The last line started at or before <paramref name="ms"/>; -1 before the first one.</summary>
    public static int FindActiveLineIndex(IReadOnlyList<LyricLineData> lines, long ms)
    {
        int low = 0, high = lines.Count - 1, found = -1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (lines[mid].StartTime <= ms) { found = mid; low = mid + 1; }
            else high = mid - 1;
        }
        return found;
    }

    /// <summary>When a line's last item stops being sung.</summary>
    public static long LineEndMs(LyricLineData line) =>
        line.Items.Count > 0 ? line.Items[^1].Timestamp + Math.Max(0, line.Items[^1].DurationMs) : line.StartTime;

    /// <summary>
    /// When line <paramref name="index"/> leaves the stage's <paramref name="rows"/> lines: as the
    /// line after it becomes the one sung when they scroll, as the next page's first line does
    /// otherwise; null when no line takes its place.
    /// </summary>
    public static long? LeavesAtMs(IReadOnlyList<LyricLineData> lines, int index, int rows, bool scrolling)
    {
        var next = scrolling ? index + 1 : (index / rows + 1) * rows;
        return next < lines.Count ? Math.Min(lines[next].StartTime, LineEndMs(lines[next - 1])) : null;
    }

    /// <summary>The lead-in text as typed, trimmed and on one line; null when it holds nothing.</summary>
    public static string? CleanLeadInText(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? null
            : string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Where a song starts so the singer gets <paramref name="thresholdMs"/> before the first lyric:
    /// earlier than <paramref name="start"/> (not before 0) when the first lyric comes sooner than
    /// that after it; otherwise <paramref name="start"/>.
    /// </summary>
    public static long PaddedStartMs(long start, long firstLyricMs, long thresholdMs) =>
        firstLyricMs >= start && firstLyricMs - start < thresholdMs
            ? Math.Max(0, firstLyricMs - thresholdMs)
            : start;

    /// <summary>
    /// Whether the song info (or the QR that shares its timing) shows at <paramref name="positionMs"/>:
    /// for the first <paramref name="seconds"/> of the song, for all of it with 0.
    /// </summary>
    public static bool SongInfoVisible(bool infoOnScreen, int seconds, long positionMs) =>
        infoOnScreen && (seconds <= 0 || positionMs < seconds * 1000L);
}
