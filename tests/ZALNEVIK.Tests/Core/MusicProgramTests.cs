/*
 * Checks that a music program survives a JSON round trip, that its setlist CSV merges repeated
 * songs and rewrites accented text, and that Missing lists the fields left empty or badly formed.
 * ProgramSong.Build joins playlist entries with the song edits stored in the program before
 * SetlistCsv.Write turns them into rows.
 */
using Xunit;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.MusicPrograms;

namespace ZALNEVIK.Tests.Core;

public sealed class MusicProgramTests
{
    /// <summary>
    /// The default 200_000 ms is 200 s, which the CSV prints as 3:20.
    /// </summary>
    private static PlaylistEntry Sung(long id, string artist, string title, long ms = 200_000) =>
        new() { Song = new SongListItem { Id = id, Artist = artist, Title = title, DurationMs = ms } };

    [Fact]
    public void A_program_is_stored_and_its_setlist_written()
    {
        var data = new MusicProgramData { Date = "2025-06-01", Applicant = LicenseApplicant.Manager, Status = ProgramStatus.Ready };
        // The edit keyed 2 replaces the title, artist and authors of the entry whose Id is 2 ("x",
        // "y"), as the third CSV row shows.
        data.Songs[2] = new SongEdit { Title = "Perché no", Artist = "Zoë", Authors = "Rossi; “Bianchi”" };

        var json = data.ToJson();
        var loaded = MusicProgramData.FromJson(json);
        // Ids 1 and 3 differ only in the case and spacing of their artist and title, so they fold
        // into one row with two performances, and that row still shows 3:20 although the first
        // entry's duration is 0.
        var songs = ProgramSong.Build([Sung(1, "Ann", "Uno", 0), Sung(3, "ANN ", " uno"), Sung(2, "x", "y")], loaded);

        Assert.Contains("\"applicant\":\"Manager\"", json);
        Assert.Equal((LicenseApplicant.Manager, ProgramStatus.Ready), (loaded.Applicant, loaded.Status));
        // Fields are quoted and separated by semicolons, with CRLF line ends; é becomes e', and
        // inner quotes, typographic ones included, are doubled.
        Assert.Equal(
            "\"Titolo\";\"Interprete\";\"Autori\";\"Durata\";\"Esecuzioni\";\"Note\"\r\n" +
            "\"Uno\";\"Ann\";\"\";\"3:20\";\"2\";\"\"\r\n" +
            "\"Perche' no\";\"Zoe\";\"Rossi; \"\"Bianchi\"\"\";\"3:20\";\"1\";\"\"\r\n",
            SetlistCsv.Write(songs));
    }

    [Fact]
    public void A_program_lists_what_is_missing()
    {
        var data = new MusicProgramData { Date = "1/6/2025", Start = "21:00", End = "9pm", ManagerName = "Eva" };
        // The date "1/6/2025" and the end "9pm" are reported, while the start "21:00" and the
        // manager name are not; the venue is reported because hasVenue is false.
        Assert.Equal(new[] { "Luogo dell’evento", "Data", "Ora di fine (hh:mm)", "Tipologia evento" }, data.Missing(hasVenue: false));
    }
}
