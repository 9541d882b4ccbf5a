namespace ZALNEVIK.Core.Data;

/// <summary>
/// The tiered ranking of the survival contest: first by stars, then by three-star
/// votes, then two-star ones. Entries that tie are sorted by the order they went
/// on stage and share a position.
/// </summary>
public static class BattleRanking
{
    /// <param name="contestants">Contesting entries - already in their positions order.</param>
    /// <param name="votes">On which entry and with how many stars, several voters.</param>
    public static List<BattleRank> Rank(IReadOnlyList<QueueEntry> contestants,
        IEnumerable<(long EntryId, int Stars)> votes)
    {
        // An entry with no votes gets an empty group from the lookup, so it ranks with 0 stars.
        var byEntry = votes.ToLookup(v => v.EntryId, v => v.Stars);
        // The index in contestants is the stage order, used only as the last tiebreak.
        var rows = contestants.Select((e, order) =>
        {
            var mine = byEntry[e.Id].ToList();
            return (order, e, stars: mine.Sum(), threes: mine.Count(x => x == 3),
                twos: mine.Count(x => x == 2), ones: mine.Count(x => x == 1));
        });
        var sorted = rows
            .OrderByDescending(r => r.stars).ThenByDescending(r => r.threes)
            .ThenByDescending(r => r.twos)
            .ThenBy(r => r.order)
            .ToList();
        var rank = new List<BattleRank>(sorted.Count);
        for (var i = 0; i < sorted.Count; i++)
        {
            var r = sorted[i];
            // Ones need no comparison, since stars = 3*threes + 2*twos + ones. Equal stars, threes
            // and twos force equal ones.
            var sameAsAbove = i > 0
                && sorted[i - 1] is var prev && prev.stars == r.stars
                && prev.threes == r.threes && prev.twos == r.twos;
            rank.Add(new BattleRank
            {
                Position = sameAsAbove ? rank[i - 1].Position : i + 1,
                Entry = r.e,
                Stars = r.stars,
                Threes = r.threes,
                Twos = r.twos,
                Ones = r.ones
            });
        }
        return rank;
    }
}
