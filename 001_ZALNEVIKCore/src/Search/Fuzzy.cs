namespace ZALNEVIK.Core.Search;

/// <summary>
/// Bounded edit distance for the fuzzy search pass — tolerates small spelling differences and
/// typos between a search word and a candidate.
/// </summary>
public static class Fuzzy
{
    /// <summary>None for short words, one edit from four letters up, two from eight up.</summary>
    public static int MaxEdits(int length) => length >= 8 ? 2 : length >= 4 ? 1 : 0;

    /// <summary>Verdict without the matched length.</summary>
    public static bool Near(string word, string candidate) => NearLength(word, candidate) > 0;

    /// <summary>The length of the candidate the word matches within its tolerance: the whole
    /// candidate when it is near enough, otherwise the first prefix of the candidate — from the
    /// word's own length up to its tolerance beyond it — that is. 0 = no match.</summary>
    public static int NearLength(string word, string candidate)
    {
        // Example: "abc" allows 0 edits, "rock" 1, "karaoke" 1, "national" 2.
        var max = MaxEdits(word.Length);
        if (max == 0)
        {
            // Words under four letters never match here, even when identical to the candidate.
            return 0;
        }
        // The whole word against the whole candidate, skipped when the lengths alone are
        // already farther apart than the tolerance.
        if (Math.Abs(candidate.Length - word.Length) <= max
            && Distance(word, candidate, max) <= max)
        {
            // The whole candidate wins over any prefix, even when a shorter prefix would also fit.
            return candidate.Length;
        }
        // Otherwise the shortest prefix of the candidate that lies within the tolerance.
        for (int prefix = word.Length; prefix <= word.Length + max && prefix < candidate.Length; prefix++)
        {
            // Example: "beatles" against "beatlesongs" fails the length test (7 vs 11, tolerance
            // 1). The prefix "beatles" is at distance 0, so 7 is returned.
            if (Distance(word, candidate[..prefix], max) <= max)
            {
                return prefix;
            }
        }
        return 0;
    }

    /// <summary>Edit distance with adjacent transpositions, computed row by row; as soon as a
    /// whole row exceeds <paramref name="max"/> the answer is <c>max + 1</c>.</summary>
    private static int Distance(ReadOnlySpan<char> a, ReadOnlySpan<char> b, int max)
    {
        // Three rows of b.Length + 1 ints on the stack. The row from two steps back feeds the
        // transposition case.
        Span<int> prevPrev = stackalloc int[b.Length + 1];
        Span<int> prev = stackalloc int[b.Length + 1];
        Span<int> cur = stackalloc int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++)
        {
            // Row 0: turning an empty prefix of a into j characters of b costs j insertions.
            prev[j] = j;
        }
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            int rowMin = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = Math.Min(Math.Min(prev[j], cur[j - 1]) + 1,
                    prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                // An adjacent swap costs one edit: "form" against "from" gives 1, where plain
                // Levenshtein gives 2.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                {
                    cost = Math.Min(cost, prevPrev[j - 2] + 1);
                }
                cur[j] = cost;
                rowMin = Math.Min(rowMin, cost);
            }
            // The early return relies on row minima never falling in later rows. The result is
            // then only max + 1, which callers treat as "too far".
            if (rowMin > max)
            {
                return max + 1;
            }
            // The buffers rotate instead of being copied. The reused buffer's old values are
            // overwritten from cur[0] onward in the next row.
            var oldPrevPrev = prevPrev;
            prevPrev = prev;
            prev = cur;
            cur = oldPrevPrev;
        }
        // After the last swap, prev holds the final row. If a is empty, this is b.Length.
        return prev[b.Length];
    }
}
