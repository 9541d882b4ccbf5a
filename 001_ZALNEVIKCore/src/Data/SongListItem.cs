using ZALNEVIK.Core.Kfn;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Mkf;
using ZALNEVIK.Core.Library;

namespace ZALNEVIK.Core.Data;

/// Ένα τραγούδι της βιβλιοθήκης όπως εμφανίζεται στη λίστα.
public sealed class SongListItem
{
    /// <summary>
    /// Row id of the song in the library.
    /// </summary>
    public long Id { get; init; }
    public string Path { get; init; } = "";
    public string KindText { get; init; } = "None";
    public string CdgPath { get; init; }
    public string LrcPath { get; init; }
    public string Artist { get; init; }
    public string Title { get; init; } = "";
    public string ContentKey { get; init; } = "";
    public string Folder { get; init; } = "";
    public long DurationMs { get; init; }
    public long Size { get; init; }
    public bool Missing { get; init; }
    public int Pitch { get; init; }
    public bool NotWorking { get; init; }
    public string Notes { get; init; }
    public long SyncOffsetMs { get; init; }
    public int PlayCount { get; init; }

    /// <summary>
    /// Unknown or unparsable kind text falls back to None, so HasLyrics is false for it.
    /// </summary>
    public SongKind Kind => Enum.TryParse(KindText, out SongKind k) ? k : SongKind.None;

    /// Το τελευταίο κομμάτι του φακέλου· αν δεν υπάρχει, ολόκληρος ο φάκελος.
    public string FolderName => System.IO.Path.GetFileName(Folder) is { Length: > 0 } n ? n : Folder;

    /// <summary>
    /// Name of the file without folder or extension, e.g. "a/b/Song.mp3" gives "Song".
    /// </summary>
    public string FileName => System.IO.Path.GetFileNameWithoutExtension(Path);

    /// Έχει στίχο (είδος διάφορο του `None`).
    public bool HasLyrics => Kind != SongKind.None;

    /// Αρχείο MIDI (βλ. `ZALNEVIK.Core.Midi.MidiFile`).
    public bool IsMidi => Midi.MidiFile.IsMidiPath(Path);

    /// Αρχείο βίντεο (βλ. `ZALNEVIK.Core.Library.VideoFile`).
    public bool IsVideo => VideoFile.IsVideoPath(Path);

    /// Αρχείο KFN (βλ. `ZALNEVIK.Core.Kfn`).
    public bool IsKfn => Kfn.KfnFile.IsKfnPath(Path);

    /// Αρχείο MKF (βλ. `ZALNEVIK.Core.Mkf`).
    public bool IsMkf => Mkf.MkfFile.IsMkfPath(Path);

    /// Το μονοπάτι προς εμφάνιση (βλ. `MkfFile.DisplayPath`).
    public string DisplayPath => Mkf.MkfFile.DisplayPath(Path);

    /// <summary>
    /// Notes of only spaces count as no notes.
    /// </summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);

    /// <summary>
    /// Without an artist only the title shows, with no dash.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrEmpty(Artist) ? $"{Artist} - {Title}" : Title;

    /// Διάρκεια ως `5:20`, ή `2:01:33` από μία ώρα και πάνω.
    public string DurationText => DurationMs > 0
        ? TimeSpan.FromMilliseconds(DurationMs).ToString(DurationMs >= 3_600_000 ? @"h\:mm\:ss" : @"m\:ss")
        : "";

    /// <summary>
    /// Below 1 MB sizes show whole KB, rounded down but at least 1, so 500 bytes reads "1 KB";
    /// 1572864 bytes reads "1.5 MB".
    /// </summary>
    public string SizeText => Size switch
    {
        <= 0 => "",
        < 1024 * 1024 => $"{Math.Max(1L, Size >> 10)} KB",
        < 1024L * 1024 * 1024 => $"{Size / 1048576.0:0.0} MB",
        _ => $"{Size / 1073741824.0:0.0} GB",
    };
}
