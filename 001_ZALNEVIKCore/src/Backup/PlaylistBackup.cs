using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Mixing;
using ZALNEVIK.Core.Midi;

namespace ZALNEVIK.Core.Backup;

/// <summary>
/// Playlists backup (.json, version 1.2.0) and import of community lists
/// (.txt, one path per line).
/// </summary>
public sealed class PlaylistBackup
{
    private const string Version = "1.2.0";
    private const int MaxPitch = 12;

    /// <summary>
    /// Web defaults write camelCase names (fileUri, pitchOffset) and read them case-insensitively.
    /// Indented output keeps the backup readable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// A community .txt list: "File1=C:\...", "1=C:\...", "[Playlist]".
    private static readonly Regex Entry = new(@"^(?:File)?\d+=(.*)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// This is tried only after Entry fails, so "NumberOfEntries=3" is skipped while "File3=x.mp3"
    /// stays a path.
    /// </summary>
    private static readonly Regex OtherKey = new(@"^\w+=");

    private readonly SongRepository songs;

    private readonly PlaylistRepository playlists;

    private readonly SongMetaRepository songMeta;

    public PlaylistBackup(SongRepository songs, PlaylistRepository playlists, SongMetaRepository meta)
    {
        this.songs = songs;
        this.playlists = playlists;
        songMeta = meta;
    }

    /// <summary>Serialize the playlists (all, or only the listed ones) to the 1.2.0 format.</summary>
    public (string Json, int Count) Export(IReadOnlyCollection<long> only = null)
    {
        // Durations are whole seconds, rounded half to even: 215600 ms gives 216, 2500 ms gives 2.
        // A null artist is written as "".
        var data = new BackupData(Version, DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            playlists.List().Where(p => only == null || only.Contains(p.Id)).Select(p => new BackupPlaylist(
                p.Id.ToString(),
                p.Name,
                p.CreatedAt,
                p.UpdatedAt,
                playlists.Items(p.Id).Select(i => new BackupItem(
                    i.ItemId.ToString(),
                    i.Song.Title,
                    i.Song.Artist ?? "",
                    Math.Round(i.Song.DurationMs / 1000.0),
                    i.Pitch,
                    i.Song.Path,
                    i.AddedAt)).ToList()))
            .ToList());
        // Count is the number of playlists exported, not songs.
        return (JsonSerializer.Serialize(data, Json), data.Playlists.Count);
    }

    // ============== Import ==================

    /// <summary>
    /// Import a community list: the name is taken from the file, songs are matched
    /// by path or by filename (fallback artist - title), and a "_params/&lt;file or stem&gt;.ini" next to
    /// a listed file also restores that song's settings.
    /// </summary>
    public ImportResult ImportList(string path)
    {
        List<string> paths = ListPaths(LyricsLoader.ReadText(path), Path.GetDirectoryName(Path.GetFullPath(path)));
        if (paths.Count == 0)
        {
            // An empty list, or one with no paths, creates no playlist.
            return new ImportResult(0, 0, 0);
        }

        (int added, int skipped) = Fill(Path.GetFileNameWithoutExtension(path),
            paths.Select(p =>
            {
                // Unmatched paths carry pitch 0 and are counted as skipped by Fill.
                SongListItem song = Find(p);
                return (song, song == null ? 0 : ApplyElive(p, song));
            }));
        return new ImportResult(1, added, skipped);
    }

    /// <summary>
    /// Import a 1.2.0 backup: every named playlist is merged into the playlist of the
    /// same name, its songs matched by file name, artist and title.
    /// </summary>
    public ImportResult Import(string json)
    {
        // Malformed JSON throws. A literal null or a missing playlists array imports nothing.
        // Version is not checked.
        BackupData data = JsonSerializer.Deserialize<BackupData>(json, Json);
        int playlists = 0, added = 0, skipped = 0;
        foreach (BackupPlaylist list in data?.Playlists ?? [])
        {
            // Unnamed playlists are dropped with their items and are not counted.
            if (string.IsNullOrWhiteSpace(list.Name))
            {
                continue;
            }

            (int listAdded, int listSkipped) = Fill(list.Name, (list.Items ?? []).Select(item => (
                songs.FindForBackup(FileName(item.FileUri), item.Artist, item.Title ?? ""),
                Math.Clamp(item.PitchOffset, -MaxPitch, MaxPitch))));
            // Unmatched items end up in skipped. Matched ones keep the backup's pitch clamped to
            // -12..12, so 15 arrives as 12.
            added += listAdded;
            skipped += listSkipped;
            playlists++;
        }
        return new ImportResult(playlists, added, skipped);
    }

    /// Real file of a backup fileUri: percent-decoding, then only the last segment
    /// after a slash, backslash or colon is kept.
    internal static string FileName(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return null;
        }

        string decoded = Uri.UnescapeDataString(uri);
        // Slash, backslash, colon: the path may be relative and use Windows separators.
        string name = decoded[(decoded.LastIndexOfAny(['/', '\\', ':']) + 1)..];
        // A segment without a dot, such as the "" after "Songs/", is not a file.
        return name.Contains('.') ? name : null;
    }

    internal static List<string> ListPaths(string text, string folder)
    {
        List<string> paths = [];
        // Splitting on '\n' leaves '\r' on CRLF rows, and Trim removes it.
        foreach (string row in text.Split('\n'))
        {
            string line = row.Trim();
            // Skips '#' comments and section headers such as "[Playlist]".
            if (line.Length is 0 || line[0] is '#' or '[')
            {
                continue;
            }

            Match entry = Entry.Match(line);
            if (entry.Success)
            {
                // "File1=C:\a.mp3" and "1=a.mp3" both keep only the value.
                line = entry.Groups[1].Value.Trim();
            }
            else if (OtherKey.IsMatch(line))
            {
                continue; // other key=value, not a path
            }

            if (line.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                line = new Uri(line).LocalPath;
            }

            // An empty value, as in "File2=", adds nothing.
            if (line.Length > 0)
            {
                paths.Add(Path.GetFullPath(line, folder)); // relative to the list
            }
        }
        return paths;
    }

    // ============ "_params/<file or stem>.ini" of the other players ============

    /// <summary>
    /// Sets the per-song settings of a track listed in a .txt list from the parameters
    /// next to the listed file or, lacking those, next to the song
    /// (transpose, tempo, gain, MIDI settings); returns the applied transpose.
    /// </summary>
    private int ApplyElive(string listedPath, SongListItem song)
    {
        // Parameters beside the listed path win over those beside the library file.
        EliveSongParams values = EliveSongParams.Read(listedPath) ?? EliveSongParams.Read(song.Path);
        if (values is null)
        {
            return 0;
        }

        // Zero fields mean unset and leave the stored value unchanged. The clamped transpose also
        // becomes the playlist item's pitch.
        int pitch = Math.Clamp(values.Transpose, -MaxPitch, MaxPitch);
        if (pitch != 0)
        {
            songMeta.SetPitch(song.ContentKey, pitch);
        }

        if (values.Tempo != 0)
        {
            songMeta.SetTempo(song.ContentKey, SongAdjust.ClampTempo(values.Tempo));
        }

        if (values.Gain != 0)
        {
            songMeta.SetGain(song.ContentKey, SongAdjust.ClampGain(values.Gain));
        }

        if (song.IsMidi)
        {
            // Works on a copy, so the stored settings change only when ApplyTo reports a change.
            MidiSongSettings midi = songMeta.Get(song.ContentKey).MidiSettings.Clone();
            MidiFile file = null;
            try
            {
                file = MidiFile.Load(song.Path);
            }
            catch (Exception)
            {
                // unreadable file: the settings are applied without it
            }
            if (values.ApplyTo(midi, file))
            {
                songMeta.SetMidi(song.ContentKey, midi);
            }
        }
        return pitch;
    }

    private SongListItem Find(string path)
    {
        // Only existing library-type files are read and added. Anything else goes straight to the
        // name search.
        if (File.Exists(path) && LibraryScanner.IsLibraryFile(path))
        {
            try
            {
                return LibraryScanner.GetOrAdd(songs, path);
            }
            catch (Exception)
            {
                // content not recognizable: falls back to the filename search
            }
        }

        (string artist, string title) = FilenameMetadata.Parse(path);
        return songs.FindForBackup(Path.GetFileName(path), artist, title);
    }

    /// <summary>
    /// Returns songs added and songs not found. Songs already in the playlist, or repeated in the
    /// input, count as neither.
    /// </summary>
    private (int Added, int Skipped) Fill(string name, IEnumerable<(SongListItem Song, int Pitch)> items)
    {
        // Imports accumulate on an existing playlist with the same name instead of
        // creating a duplicate every time.
        long id = playlists.List().FirstOrDefault(p =>
            string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))?.Id
            ?? playlists.Create(name);
        // Seeded with the current songs, so re-importing the same list adds nothing.
        HashSet<long> existing = playlists.Items(id).Select(i => i.Song.Id).ToHashSet();
        int added = 0, skipped = 0;
        foreach ((SongListItem song, int pitch) in items)
        {
            if (song is null)
            {
                skipped++;
            }
            else if (existing.Add(song.Id))
            {
                playlists.AddSong(id, song.Id, pitch);
                added++;
            }
        }
        return (added, skipped);
    }

    private sealed record BackupData(string Version, string ExportedAt, List<BackupPlaylist> Playlists);

    private sealed record BackupPlaylist(string Id, string Name, long CreatedAt, long UpdatedAt, List<BackupItem> Items);

    private sealed record BackupItem(string Id, string Title, string Artist, double Duration, int PitchOffset, string FileUri, long AddedAt);
}
