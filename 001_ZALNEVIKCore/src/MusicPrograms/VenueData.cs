/*
 * Holds the data of a music program and its venue, stored as JSON with one shared set of
 * serializer options. Venue and MusicProgramData each round-trip through ToJson and FromJson.
 * MusicProgramData also maps statuses and applicants to localized labels, sets the status order
 * used for sorting, and lists the required fields that are still invalid.
 */
using System.Text.Json.Serialization;

namespace ZALNEVIK.Core.MusicPrograms;

public sealed class Venue
{
    /// <summary>
    /// Not serialized, so a JSON round trip loses it; Clone sets it back.
    /// </summary>
    [JsonIgnore] public long Id { get; set; }
    public string Name { get; set; } = "";
    public string TaxId { get; set; } = "";
    public string Address { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string City { get; set; } = "";
    public string Province { get; set; } = "";
    public string Country { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string ContactEmail { get; set; } = "";
    public string ContactPhone { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>
    /// Joins only the trimmed parts that are not empty. With Address A, PostalCode P, City C,
    /// Province X and Country N this gives A, P C (X), N, and with only City C it gives C, with no
    /// stray commas.
    /// </summary>
    [JsonIgnore] public string FullAddress
    {
        get
        {
            string prov = Province.Trim() is { Length: > 0 } p ? $"({p})" : "";
            string localita = string.Join(" ", new[] { PostalCode, City, prov }
                .Select(s => s.Trim()).Where(s => s.Length > 0));
            return string.Join(", ", new[] { Address.Trim(), localita, Country.Trim() }
                .Where(s => s.Length > 0));
        }
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, MusicProgramData.Json);

    public static Venue FromJson(string json)
        => System.Text.Json.JsonSerializer.Deserialize<Venue>(json, MusicProgramData.Json) ?? new();

    /// <summary>Copia indipendente, con lo stesso Id.</summary>
    public Venue Clone()
    {
        var v = FromJson(ToJson());
        v.Id = Id;
        return v;
    }

    public override string ToString() => Name;
}

/// <summary>Modifiche locali a una canzone del programma.</summary>
public sealed class SongEdit
{
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Authors { get; set; } = "";
    public string Notes { get; set; } = "";
}

public sealed class MusicProgramData
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Enums are written as their
    /// names, and null properties such as an unset CsvFile are left out.
    /// </summary>
    internal static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string Date { get; set; } = "";
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
    public string ManagerName { get; set; } = "";
    public string ManagerTaxId { get; set; } = "";
    public string EventType { get; set; } = "";
    public string Notes { get; set; } = "";

    public LicenseApplicant Applicant { get; set; }

    /// <summary>Correzioni per canzone, indicizzate per Id.</summary>
    public Dictionary<long, SongEdit> Songs { get; set; } = new();

    public bool IncludeSongs { get; set; } = true;

    public ProgramStatus Status { get; set; }
    public string? CsvFile { get; set; }
    public DateTime? CsvExportedAt { get; set; }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);

    public static MusicProgramData FromJson(string json)
    {
        var data = System.Text.Json.JsonSerializer.Deserialize<MusicProgramData>(json, Json) ?? new();
        // An explicit JSON null for songs would otherwise leave Songs null and break lookups such
        // as ProgramSong.Build.
        data.Songs ??= new();
        return data;
    }

    /// <summary>
    /// Sort priority used by MusicProgramEntry.Filter when no status is chosen: ToFix first, Sent
    /// last.
    /// </summary>
    public static readonly ProgramStatus[] StatusOrder =
    {
        ProgramStatus.ToFix, ProgramStatus.Ready, ProgramStatus.ToCheck, ProgramStatus.Preparing, ProgramStatus.Sent,
    };

    /// <summary>
    /// Any status not listed, Preparing included, gets the last label.
    /// </summary>
    public static string Text(ProgramStatus status) => status switch
    {
        ProgramStatus.ToCheck => I18n.L.T("Da verificare"),
        ProgramStatus.Ready => I18n.L.T("Pronto"),
        ProgramStatus.Sent => I18n.L.T("Inviato"),
        ProgramStatus.ToFix => I18n.L.T("Da correggere"),
        _ => I18n.L.T("In preparazione"),
    };

    /// <summary>
    /// Only Manager has its own label; every other value reads as the event venue.
    /// </summary>
    public static string Text(LicenseApplicant applicant) => applicant switch
    {
        LicenseApplicant.Manager => I18n.L.T("Responsabile musicale"),
        _ => I18n.L.T("Luogo dell’evento"),
    };

    /// <summary>"H:mm" o "HH:mm".</summary>
    public static bool IsTime(string text)
        => TimeOnly.TryParseExact(text.Trim(), ["H:mm", "HH:mm"], System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _);

    /// <summary>
    /// Returns the localized labels of required fields that are absent or malformed, in form order,
    /// or an empty list when the program is complete. The date must match the same exact yyyy-MM-dd
    /// format that MusicProgramEntry parses. The times must pass IsTime, so 9:30 and 09:30 pass
    /// while 9.30 fails.
    /// </summary>
    public List<string> Missing(bool hasVenue)
    {
        var missing = new List<string>();
        if (!hasVenue) missing.Add(I18n.L.T("Luogo dell’evento"));
        if (!DateOnly.TryParseExact(Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _)) missing.Add(I18n.L.T("Data"));
        if (!IsTime(Start)) missing.Add(I18n.L.T("Ora di inizio (hh:mm)"));
        if (!IsTime(End)) missing.Add(I18n.L.T("Ora di fine (hh:mm)"));
        if (string.IsNullOrWhiteSpace(ManagerName)) missing.Add(I18n.L.T("Responsabile musicale"));
        if (string.IsNullOrWhiteSpace(EventType)) missing.Add(I18n.L.T("Tipologia evento"));
        return missing;
    }
}
