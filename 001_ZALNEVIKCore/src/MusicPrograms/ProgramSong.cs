/*
 * Merges playlist entries into editable program songs and carries the user's corrections. Build
 * groups entries by normalized title and artist and applies any SongEdit stored in
 * MusicProgramData.Songs. The editable properties raise change notifications, and ToEdit turns the
 * trimmed values back into a SongEdit to store.
 */
using System.Runtime.CompilerServices;
using ZALNEVIK.Core.Data;

namespace ZALNEVIK.Core.MusicPrograms;

/// <summary>Una canzone del programma, già corretta e unita per titolo/artista.</summary>
public sealed class ProgramSong : System.ComponentModel.INotifyPropertyChanged
{
    public long SongId { get; init; }
    public long DurationMs { get; init; }
    public int Plays { get; init; }

    private string _title = "";
    public string Title { get => _title; set => Set(ref _title, value); }
    private string _artist = "";
    public string Artist { get => _artist; set => Set(ref _artist, value); }
    private string _authors = "";
    public string Authors { get => _authors; set => Set(ref _authors, value); }
    private string _notes = "";
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    /// <summary>
    /// Under one hour this uses m:ss, so 245000 ms gives 4:05. From 3,600,000 ms it switches to
    /// h:mm:ss, and zero or negative gives an empty text.
    /// </summary>
    public string DurationText => DurationMs > 0
        ? TimeSpan.FromMilliseconds(DurationMs).ToString(DurationMs >= 3_600_000 ? @"h\:mm\:ss" : @"m\:ss")
        : "";

    /// <summary>Titolo, artista e durata sono obbligatori; autori e note no.</summary>
    public bool Missing => string.IsNullOrWhiteSpace(Title)
        || string.IsNullOrWhiteSpace(Artist)
        || DurationMs <= 0;

    public SongEdit ToEdit() => new()
    {
        Title = Title.Trim(),
        Artist = Artist.Trim(),
        Authors = Authors.Trim(),
        Notes = Notes.Trim(),
    };

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void Set(ref string field, string value, [CallerMemberName] string name = "")
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new(name));
        // Missing depends on Title and Artist, so it is announced after every real change.
        PropertyChanged?.Invoke(this, new(nameof(Missing)));
    }

    /// <summary>Esecuzioni uguali di titolo e artista si sommano, prendendo i metadati della prima.</summary>
    public static List<ProgramSong> Build(IEnumerable<PlaylistEntry> entries, MusicProgramData data)
        => entries.GroupBy(e => (Key(e.Song.Title), Key(e.Song.Artist))).Select(g =>
        {
            var model = g.First().Song;
            // Edits are looked up only by the Id of the group's first song.
            data.Songs.TryGetValue(model.Id, out var edit);
            return new ProgramSong
            {
                SongId = model.Id,
                DurationMs = g.Select(e => e.Song.DurationMs).FirstOrDefault(ms => ms > 0),
                Plays = g.Count(),
                Title = edit?.Title ?? model.Title,
                Artist = edit?.Artist ?? model.Artist ?? "",
                Authors = edit?.Authors ?? "",
                Notes = edit?.Notes ?? "",
            };
        }).ToList();

    /// <summary>
    /// A null separator splits on any whitespace, so " let  it be " and "LET IT BE" both become LET
    /// IT BE. Null text becomes empty.
    /// </summary>
    private static string Key(string text) => string.Join(' ', (text ?? "").Split((char[]?)null,
        StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
}
