using System.Globalization;
using Dapper;

namespace ZALNEVIK.Core.Data;

/// <summary>One song you sing often enough to have a rank: what it is, how many times you have
/// sung it, and when you last did.</summary>
public sealed class SungStat
{
    /// <summary>1-based among the songs with any.</summary>
    public int Rank { get; init; }
    public int Times { get; init; }
    public long LastSungAt { get; init; }
    /// <summary>
    /// The date comes from local time in the current culture's short date format, so it can change
    /// with the machine's time zone.
    /// </summary>
    public string LastSungText => DateTimeOffset.FromUnixTimeMilliseconds(LastSungAt).LocalDateTime.ToString("d", CultureInfo.CurrentCulture);
    public SongListItem Song { get; init; } = new();
}
