/*
 * Wraps one playlist's program data and optional venue as a row of the program index, with display
 * texts and a free-text search. Filter keeps rows by status and search words, then sorts them.
 * Matches searches the texts that Fields collects from the program, the venue and every song.
 */
using System.Globalization;

namespace ZALNEVIK.Core.MusicPrograms;

/// <summary>Riga mostrata nell'indice dei programmi musicali.</summary>
public sealed class MusicProgramEntry
{
    public long PlaylistId { get; init; }
    public string PlaylistName { get; init; } = "";
    public MusicProgramData Data { get; init; } = new();
    public Venue? Venue { get; init; }

    /// <summary>
    /// Yields null when Data.Date is not exactly yyyy-MM-dd, so DateText becomes empty instead of
    /// failing.
    /// </summary>
    private DateOnly? Date => DateOnly.TryParseExact(
        Data.Date,
        "yyyy-MM-dd",
        CultureInfo.InvariantCulture,
        DateTimeStyles.None,
        out var date)
        ? date
        : null;

    public string DateText => Date?.ToString("d", CultureInfo.CurrentCulture) ?? "";

    /// <summary>
    /// Shows the range as soon as either end is set, so Start 21:00 with an empty End gives 21:00–.
    /// </summary>
    public string TimeText => (Data.Start.Length > 0 || Data.End.Length > 0)
        ? Data.Start + "–" + Data.End
        : "";

    public string VenueName => Venue?.Name ?? "";
    public string StatusText => MusicProgramData.Text(Data.Status);
    public int SongCount => Data.Songs.Count;

    public bool CanRegenerate => Data.Status is ProgramStatus.Ready or ProgramStatus.ToFix;

    private IEnumerable<string> Fields()
    {
        var d = Data;
        // A missing venue is replaced by an empty one, so each venue field yields an empty string.
        var v = Venue ?? new();
        yield return PlaylistName;
        yield return d.Date;
        yield return DateText;
        yield return d.Start;
        yield return d.End;
        yield return d.ManagerName;
        yield return d.ManagerTaxId;
        yield return d.EventType;
        yield return d.Notes;
        yield return StatusText;
        yield return MusicProgramData.Text(d.Applicant);
        yield return d.CsvFile ?? "";
        yield return v.Name;
        yield return v.TaxId;
        yield return v.Address;
        yield return v.PostalCode;
        yield return v.City;
        yield return v.Province;
        yield return v.Country;
        yield return v.Phone;
        yield return v.Email;
        yield return v.ContactName;
        yield return v.ContactEmail;
        yield return v.ContactPhone;
        yield return v.Notes;
        foreach (var song in d.Songs.Values)
        {
            yield return song.Title;
            yield return song.Artist;
            yield return song.Authors;
            yield return song.Notes;
        }
    }

    /// <summary>Tutte le parole devono comparire, anche in campi diversi.</summary>
    public bool Matches(string search)
    {
        // Built once because the list is scanned again for each word. An empty or all-space search
        // has no words, so All returns true and the row matches.
        var fields = Fields().ToList();
        return search.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(word =>
            fields.Any(f => f.Contains(word, StringComparison.CurrentCultureIgnoreCase)));
    }

    /// <summary>Senza stato scelto, gli inviati si vedono solo con showSent.</summary>
    public static List<MusicProgramEntry> Filter(IEnumerable<MusicProgramEntry> all, string search,
        ProgramStatus? status, bool showSent)
    {
        var matched = all
            .Where(e => status is { } wanted ? e.Data.Status == wanted : showSent || e.Data.Status != ProgramStatus.Sent)
            .Where(e => e.Matches(search));
        // Without a status, rows are sorted by their index in StatusOrder, where an absent status
        // gets -1 and sorts first. Rows with the same status are then sorted by date string
        // descending, which puts newer dates first while they keep the yyyy-MM-dd form.
        matched = status is null
            ? matched.OrderBy(e => Array.IndexOf(MusicProgramData.StatusOrder, e.Data.Status))
                .ThenByDescending(e => e.Data.Date)
            : matched.OrderByDescending(e => e.Data.Date);
        return matched.ToList();
    }
}
