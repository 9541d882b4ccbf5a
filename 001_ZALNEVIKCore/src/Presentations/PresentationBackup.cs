/*
 * Saves one presentation as a standalone JSON file and creates a new presentation from such a
 * file. Export writes the name, the presentation data and, when the linked playlist still exists,
 * that playlist's own export embedded as a JSON object. Import checks the format tag and
 * normalises the data through a JSON round trip. It then imports any embedded playlist through the
 * playlist backup, finds the local playlist by name and creates the presentation linked to it.
 */
using System.Text.Json;
using ZALNEVIK.Core.Backup;
using ZALNEVIK.Core.Data;

namespace ZALNEVIK.Core.Presentations;

/// <summary>
/// Una presentazione si condivide da sola (file <c>.ekpshow</c>), come la scaletta.
/// Se è legata a una scaletta, porta con sé anche quella — ritrovata per nome, mai per id, perché dall'altra parte
/// il suo id può non coincidere.
/// </summary>
public sealed class PresentationBackup
{
    public const string Extension = ".ekpshow";

    /// <summary>
    /// Import rejects any file whose format tag is not exactly this string.
    /// </summary>
    private const string Format = "IxletiaKaraokePlayer.Presentation";

    private readonly PresentationRepository presentations;
    private readonly PlaylistRepository playlists;
    private readonly PlaylistBackup playlistBackup;

    public PresentationBackup(PresentationRepository presentations, PlaylistRepository playlists, PlaylistBackup playlistBackup)
    {
        this.presentations = presentations;
        this.playlists = playlists;
        this.playlistBackup = playlistBackup;
    }

    public string Export(long id)
    {
        // First throws InvalidOperationException when no presentation has this id.
        var info = presentations.List().First(p => p.Id == id);
        JsonElement? playlist = null;
        // A linked playlist that has since been deleted is skipped, so the file carries a null
        // playlist.
        if (info.PlaylistId is { } plId && playlists.List().Any(p => p.Id == plId))
            playlist = JsonDocument.Parse(playlistBackup.Export([plId]).Json).RootElement.Clone();

        // The version is always written as 1.
        var file = new FileData(Format, 1, info.Name, presentations.Load(id), playlist);
        // The options are a copy of the data options, so enums are written as names and a null
        // playlist is left out entirely.
        return JsonSerializer.Serialize(file, new JsonSerializerOptions(PresentationData.Json) { WriteIndented = true });
    }

    /// <summary>Torna l'id della presentazione creata e la scaletta portata con sé, se c'era.</summary>
    public (long Id, ImportResult? Playlist) Import(string json)
    {
        var file = JsonSerializer.Deserialize<FileData>(json, PresentationData.Json);
        // A JSON "null" input deserialises to null and fails this pattern too, so it also throws.
        if (file is not { Format: Format, Presentation: not null }) throw new JsonException("Non è una presentazione.");

        // Serialising and re-reading passes the data through FromJson, which drops file slides
        // with no path and clamps values.
        var data = PresentationData.FromJson(file.Presentation.ToJson());

        long? listId = null;
        ImportResult? listResult = null;
        if (file.Playlist is { ValueKind: JsonValueKind.Object } pl)
        {
            // The playlist must be imported before the name lookup below, or the lookup would not
            // find it.
            listResult = playlistBackup.Import(pl.GetRawText());

            var name = pl.TryGetProperty("playlists", out var lists) && lists.ValueKind == JsonValueKind.Array
                       && lists.GetArrayLength() > 0 && lists[0].TryGetProperty("name", out var n)
                ? n.GetString()?.Trim()
                : null;
            // The first local playlist whose name matches ignoring case is linked; with no match
            // the presentation is created unlinked.
            listId = playlists.List().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Id;
        }

        string presentationName = string.IsNullOrWhiteSpace(file.Name) ? I18n.L.T("Presentazione") : file.Name;
        return (presentations.Create(presentationName, listId, data), listResult);
    }

    /// <summary>
    /// The record's properties are the file's top-level JSON fields, camel-cased by the web
    /// defaults.
    /// </summary>
    private sealed record FileData(string Format, int Version, string Name, PresentationData Presentation, JsonElement? Playlist);
}
