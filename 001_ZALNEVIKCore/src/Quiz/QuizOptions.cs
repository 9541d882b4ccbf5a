using System.Globalization;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Library;

namespace ZALNEVIK.Core.Quiz;

/// <summary>
/// The quiz's options and what the kind puts as the candidates: the right one
/// and the other's neighbors that could be it, by the same or by the chance of the file.
/// </summary>
public static class QuizOptions
{
    /// <summary>
    /// Propose clamps every count between Min and Max.
    /// </summary>
    public const int Min = 2, Max = 6, Default = 4;
    public const int YearStep = 2;

    public static bool IsAutomatic(QuizKind kind) => kind is QuizKind.Artist or QuizKind.Title or QuizKind.Year or QuizKind.Decade;

    /// <summary>
    /// The kind's candidates: the right one and <paramref name="count"/> distractors — songs off the library for
    /// the names, the answer's neighbors for the years.
    /// Returns them and the index of the right answer. <i>thisYear</i> ends the year of the neighbors.
    /// </summary>
    public static (List<string> Options, int Correct) Propose(
        QuizKind kind, string? artist, string? title, int? year, int count, IReadOnlyList<string> pool, Random rng, int thisYear)
    {
        // count here is the number of options, the right one included.
        count = Math.Clamp(count, Min, Max);
        switch (kind)
        {
            case QuizKind.Artist or QuizKind.Title:
                string text = (kind == QuizKind.Artist ? artist : title)?.Trim() ?? "";
                if (text.Length > 0)
                {
                    // The answer goes in seen first, so a pool entry with the same key can't show
                    // up as a distractor.
                    var seen = new HashSet<string> { BattleRepository.NameKey(text) };
                    var others = pool.OrderBy(_ => rng.Next()).Select(p => p.Trim())
                        .Where(p => p.Length > 0 && seen.Add(BattleRepository.NameKey(p))).Take(count - 1).ToList();
                    while (others.Count < count - 1)
                        others.Add("");         //  A short pool still fills the grid; rows without text are margin
                    // Any of the count slots, picked at random, holds the answer.
                    int at = rng.Next(count);
                    others.Insert(at, text);
                    return (others, at);
                }

                break;      //  No name for the kind: empty options
            // A Year or Decade without a year falls through to the empty options with index 0.
            case QuizKind.Year when year is { } y:
                return Run(y, YearStep, thisYear, count, rng, v => v.ToString(CultureInfo.InvariantCulture));
            case QuizKind.Decade when year is { } d:
                // Both ends rounded down to the decade: 1987 gives 1980, and a thisYear of 2024
                // caps the run at 2020.
                return Run(d / 10 * 10, 10, thisYear / 10 * 10, count, rng, DecadeText);
        }

        return ([.. Enumerable.Repeat("", count)], 0);
    }

    /// <summary>The answer and its neighbors around it, lowered when the last would pass the maximum.</summary>
    private static (List<string> Options, int Correct) Run(int answer, int step, int max, int count, Random rng, Func<int, string> text)
    {
        // The maximum is raised to the answer, so the answer itself always stays in the run.
        max = Math.Max(max, answer);
        // Example: answer 2000, step 2, count 4, max 2003, draw 0: start 2000 would end at 2006,
        // so it shifts down to 1996 and the answer sits at index 2.
        int start = answer - rng.Next(count) * step;
        while (start + (count - 1) * step > max)
            start -= step;          //  Never past the maximum: shift the run down

        // Every option is start plus a multiple of step, so the division is exact.
        return ([.. Enumerable.Range(0, count).Select(i => text(start + i * step))], (answer - start) / step);
    }

    /// <summary>A decade's label: '90 style before 2000, the full year from 2000 on.</summary>
    public static string DecadeText(int decade) =>
        I18n.L.T("Anni {0}",
            decade < 2000 ? $"'{decade % 100:00}" : decade.ToString(CultureInfo.InvariantCulture));

    /// <summary>A file's year from its tag — null when it has none or isn't an MP3.</summary>
    public static int? YearOf(string path)
    {
        // Only files Id3TagFile can edit are read; the rest give null with no read.
        if (!Id3TagFile.CanEdit(path))
            return null;
        try
        {
            // Any read failure gives null, like a file without the tag.
            return Id3TagFile.Read(path).Texts.TryGetValue("TYER", out string? text) ? ParseYear(text) : null;
        }
        catch { return null; }
    }

    /// <summary>ID3's text of the year, sometimes with month and day: only the four figures count.</summary>
    public static int? ParseYear(string? text) =>
        text is not null && text.Length >= 4
            && int.TryParse(text.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int y)
            && y is >= 1900 and <= 2100 ? y : null;
}
