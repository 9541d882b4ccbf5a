/*
 * Builds every input inside the test, a temporary library database, a list of folder counts, raw
 * CD+G packets and a standard MIDI file assembled with Smf, and checks each Core result against
 * numbers worked out by hand. The repository test saves twice for one playlist to show that the
 * second save replaces the first. The CD+G test moves back to show that the decoder replays its
 * packet stream from the start.
 */
using ZALNEVIK.Core.Cdg;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Library;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.MusicPrograms;

namespace ZALNEVIK.Tests.Core;

/// <summary>The Core pieces only the App calls: music programs, the folder tree, CD+G, MIDI channels, the video filter.</summary>
public class AppPiecesTests
{
    [Fact]
    public void A_music_program_and_its_venue_are_saved_loaded_and_listed()
    {
        using var lib = new TempLibrary();
        var playlists = new PlaylistRepository(lib.Db);
        var repo = new MusicProgramRepository(lib.Db);
        long list = playlists.Create("Venerdì");
        // A playlist with no program loads as null.
        Assert.Null(repo.Load(list));

        var venue = new Venue { Name = "Bar Centrale", City = "Trieste" };
        long venueId = repo.SaveVenue(venue);
        repo.Save(list, venueId, new MusicProgramData { Date = "2026-12-11", Applicant = LicenseApplicant.Manager });
        // A second save for the same playlist replaces the first: Load returns the later date and
        // All lists one entry.
        repo.Save(list, venueId, new MusicProgramData { Date = "2026-12-12", Applicant = LicenseApplicant.Manager });

        var (savedVenue, data) = repo.Load(list)!.Value;
        Assert.Equal(venueId, savedVenue);
        Assert.Equal("2026-12-12", data.Date);
        var entry = Assert.Single(repo.All());
        Assert.Equal(("Venerdì", "Bar Centrale", venueId), (entry.PlaylistName, entry.VenueName, entry.Venue!.Id));
        // A venue in use stays; once its program is gone it can be deleted.
        Assert.False(repo.DeleteVenue(venueId));
        repo.Delete(list);
        Assert.True(repo.DeleteVenue(venueId));
        Assert.Empty(repo.Venues());
    }

    [Fact]
    public void The_folder_tree_sums_subfolders_and_finds_folders_outside_the_roots()
    {
        string root = Path.Combine(Path.GetTempPath(), "Karaoke");
        // Build sums Count and Total over each subtree: the root gets 1+1+2+0 = 4 and 1+1+3+4 = 9,
        // Pop gets 1+2 = 3 and 1+3 = 4.
        FolderCount F(string folder, int count, int total) => new() { Folder = folder, Count = count, Total = total };
        var counts = new List<FolderCount>
        {
            F(root, 1, 1),
            F(Path.Combine(root, "Pop", "80s"), 2, 3),
            F(Path.Combine(root, "Pop"), 1, 1),
            F(Path.Combine(root, "Rock"), 0, 4),
            F(Path.Combine(root + "2", "Other"), 5, 5),
            F(Path.Combine(root + "2", "Other", "Deep"), 1, 1),
        };

        var node = Assert.Single(FolderTree.Build(counts, [root]));
        Assert.Equal((root, 4, 9), (node.Name, node.Count, node.Total));
        // Children are named by their last path segment.
        Assert.Equal(["Pop", "Rock"], node.Children.Select(c => c.Name));
        var pop = node.Children[0];
        Assert.Equal((3, 4), (pop.Count, pop.Total));
        Assert.Equal(("80s", 2), (pop.Children[0].Name, pop.Children[0].Count));

        // "Karaoke2" is not under "Karaoke", and only the topmost outside folder is named.
        Assert.Equal([Path.Combine(root + "2", "Other")], FolderTree.OutsideRoots(counts, [root]));
    }

    [Fact]
    public void A_cdg_stream_draws_its_tiles_in_the_loaded_colours()
    {
        // 24 bytes a packet: a first byte of 9, the instruction, two zero bytes, 16 data bytes
        // padded with zeros, then four more zeros.
        static byte[] Packet(int instruction, params byte[] data) => [9, (byte)instruction, 0, 0, .. data.Concat(new byte[16]).Take(16), 0, 0, 0, 0];
        byte[] red = [0x3C, 0x00];                               // colour 1: r = 15, g = b = 0
        var cdg = new CdgDecoder([
            .. Packet(30, [0, 0, .. red]),                        // colours 0-7: 0 black, 1 red
            .. Packet(1, 0),                                      // the screen cleared to colour 0
            .. Packet(6, [0, 1, 1, 2, .. Enumerable.Repeat((byte)0x3F, 12)]), // tile row 1, column 2 all colour 1
            .. Packet(38, [0, 1, 1, 2, .. Enumerable.Repeat((byte)0x20, 12)]), // XOR takes its first column back to 0
        ]);
        // One int per pixel; the indexes below use rows 300 pixels wide.
        var screen = new int[CdgDecoder.Width * CdgDecoder.Height];

        // 1000 ms is packet 300, so the decoder counts 300 packets a second.
        Assert.Equal(300, CdgDecoder.PacketAt(1000));
        // Plays the first three packets, palette, clear and tile, and returns true because
        // something was drawn.
        Assert.True(cdg.AdvanceTo(3));
        cdg.Render(screen);
        // Tile row 1, column 2 starts at pixel y 12, x 12, so x 13 is inside it and x 11 is
        // outside.
        Assert.Equal(0xFF0000, screen[12 * 300 + 13]);
        Assert.Equal(0, screen[12 * 300 + 11]);

        Assert.True(cdg.AdvanceTo(4));
        cdg.Render(screen);
        // The XOR took back only x 12; x 13 stays red.
        Assert.Equal((0, 0xFF0000), (screen[12 * 300 + 12], screen[12 * 300 + 13]));
        // Packet 9 is past the four packets, so nothing changes and false comes back.
        Assert.False(cdg.AdvanceTo(9));                          // past the end: nothing more to draw

        // Going back replays from the start.
        Assert.True(cdg.AdvanceTo(3));
        cdg.Render(screen);
        // Replayed up to packet 3, the XOR is not applied, so x 12 is red again.
        Assert.Equal(0xFF0000, screen[12 * 300 + 12]);
    }

    [Fact]
    public void A_midi_files_channels_are_described_and_its_melody_and_xf_chords_found()
    {
        // Wraps a root and type byte pair, written twice, in a 0x7F meta event.
        static byte[] Xf(byte root, byte type) => Smf.Meta(0x7F, [0x43, 0x7B, 0x01, root, type, root, type]);
        // 120 bpm: 480 ticks are 500 ms. The melody (channel 2) starts a note on each syllable; the
        // piano (channel 0, named "Piano") plays once; the drums (channel 9) on every beat.
        var midi = MidiFile.Parse(Smf.File(
            Smf.Track((0, Smf.Meta(0x51, [0x07, 0xA1, 0x20])), (0, Xf(0x31, 0)), (960, Xf(0x36, 8))),
            Smf.Track((0, Smf.Text(0x03, "Piano")), (0, [0xC0, 33]), (0, [0x90, 48, 80]), (1440, [0x80, 48, 0])),
            Smf.Track((0, [0x92, 67, 90]), (480, [0x92, 69, 90]), (480, [0x92, 71, 90]), (480, [0x82, 71, 0])),
            Smf.Track((0, [0x99, 36, 90]), (480, [0x99, 36, 90]), (480, [0x99, 36, 90]), (480, [0x89, 36, 0]))));
        // Syllables at 0, 510 and 990 ms, each within 10 ms of a channel 2 note start at 0, 500
        // and 1000 ms.
        List<SyltLyricItem> lyrics = [new("a", 0, "Can", false, 500, 0), new("b", 510, "ta", false, 500, 0), new("c", 990, "re", false, 500, 0)];

        var infos = MidiChannels.Describe(midi);
        Assert.Equal(16, infos.Length);
        Assert.Equal((true, "Piano", 33), (infos[0].HasNotes, infos[0].TrackName, infos[0].FirstProgram));
        // Channel 1 has no events, yet Describe still returns an entry for each of the 16
        // channels.
        Assert.False(infos[1].HasNotes);
        Assert.True(GeneralMidi.IsBass(infos[0].FirstProgram));
        Assert.Equal(2, MidiChannels.FindMelody(midi, lyrics));
        // With no lyrics there is nothing to match, so no melody channel.
        Assert.Null(MidiChannels.FindMelody(midi, []));

        var chords = XfChords.Read(midi, "Full");
        Assert.Equal([new Chord(0, ChordQuality.Major), new Chord(9, ChordQuality.Minor)], chords.Select(c => c.Chord));
        // The second chord event comes 960 ticks after the first, 1000 ms at this tempo.
        Assert.Equal(1000, chords[1].StartMs);
    }

    [Fact]
    public void The_library_filters_to_video_or_audio_songs()
    {
        using var lib = new TempLibrary();
        lib.AddSong("Artist", "Clip", "Artist - Clip.mp4");
        lib.AddSong("Artist", "Track", "Artist - Track.mp3");
        lib.AddSong("Artist", "Kar", "Artist - Kar.kar");

        // Titles are sorted, so the order Search returns does not matter.
        string[] Titles(FormatFilter f) => lib.Songs.Search(new SongQuery(Format: f)).Select(s => s.Title).Order().ToArray();
        Assert.Equal(["Clip"], Titles(FormatFilter.Video));
        Assert.Equal(["Track"], Titles(FormatFilter.Audio));
        Assert.Equal(["Kar"], Titles(FormatFilter.Midi));
        // All takes the video, audio and MIDI songs together.
        Assert.Equal(["Clip", "Kar", "Track"], Titles(FormatFilter.All));
    }
}
