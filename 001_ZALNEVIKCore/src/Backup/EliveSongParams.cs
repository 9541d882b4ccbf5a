/*
 * Reads an EliveSong per-song ini file from a `_params` folder beside the song and turns its
 * values into changes on a MIDI mixer. Read tries the song's file name with its extension, then
 * without it, and passes the first readable file's text to Parse. Parse keeps only key/value lines
 * under `[Song]` or `[MIDI]` headers. ApplyTo applies mute and octave directly, then compares
 * volume, pan and program with the first such events in the MIDI file and writes only the
 * differences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZALNEVIK.Core.Lyrics;

namespace ZALNEVIK.Core.Backup;

/// <summary>EliveSong mixer state: one `_params/&lt;file or filename_stem&gt;.ini` per song holds the
/// transpose/tempo/gain plus the per-channel mixer. We read the main
/// `[Song]` (or `[MIDI]`) section keys; `ApplyTo` converts the *deviations from EliveSong's
/// variation defaults* to our percent balance sliders and mute/octave.</summary>
public sealed record EliveSongParams(int Transpose, int Tempo, int Gain, bool VocalMuted,
    bool[] ChannelMuted, int[] ChannelOctave, int?[] ChannelVolume, int?[] ChannelPan, int?[] ChannelProgram)
{
    const int EliveDefaultVolume = 100;
    const int EliveDefaultProgram = 0;
    const int EliveUnsetPan = 0;

    public static EliveSongParams? Read(string songPath)
    {
        string paramsDir = Path.Combine(Path.GetDirectoryName(songPath) ?? "", "_params");
        foreach (string name in new[] { Path.GetFileName(songPath), Path.GetFileNameWithoutExtension(songPath) })
        {
            string path = Path.Combine(paramsDir, name + ".ini");
            // A missing file moves on to the next name, and a read or parse exception is swallowed
            // the same way; null means neither name gave a result.
            try { if (File.Exists(path)) return Parse(LyricsLoader.ReadText(path)); }
            catch (Exception) { }
        }
        return null;
    }

    internal static EliveSongParams Parse(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool inSong = false;
        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine.Trim();
            // Any bracketed line switches section, so keys under other headers are ignored; keys
            // are case-insensitive and a repeated key keeps its last value.
            if (line.StartsWith('['))
                inSong = line.Equals("[Song]", StringComparison.OrdinalIgnoreCase)
                      || line.Equals("[MIDI]", StringComparison.OrdinalIgnoreCase);
            else
            {
                int eq = line.IndexOf('=');
                // Splitting at the first '=' lets values contain '='; `eq > 0` skips lines with no
                // '=' or an empty key.
                if (inSong && eq > 0) values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
        // A missing or unparsable key gives 0; values are clamped to ±1000 and rounded half away
        // from zero, so 2.5 becomes 3 and -2.5 becomes -3.
        int Num(string key) => Number(key) is double x ? (int)Math.Round(Math.Clamp(x, -1000, 1000), MidpointRounding.AwayFromZero) : 0;
        // Reads keys suffixed 0 to 15, giving null when absent and clamping to the MIDI range, so
        // 200 becomes 127.
        int?[] Channels(string key) => Enumerable.Range(0, 16).Select(ch => Number(key + ch) is double x
            ? (int?)Math.Clamp((int)Math.Round(Math.Clamp(x, -1000, 1000), MidpointRounding.AwayFromZero), 0, 127) : null).ToArray();
        // Commas become dots so "1,5" parses as 1.5; NaN and infinities count as absent.
        double? Number(string key) => values.TryGetValue(key, out string? s)
            && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
            && double.IsFinite(x) ? x : null;
        bool[] muted = Enumerable.Range(0, 16).Select(ch => Num("ChannelMuted" + ch) != 0).ToArray();
        int[] octave = Enumerable.Range(0, 16).Select(ch => Num("ChannelOctave" + ch)).ToArray();
        return new EliveSongParams(Num("transpose"), Num("tempo_variation"), Num("gain"), Num("is_vocal_muted") != 0,
            muted, octave, Channels("ChannelVolume"), Channels("ChannelPan"), Channels("ChannelProgram"));
    }

    /// <summary>Applies the settings (delta from the variation defaults) and chosen per-channel
    /// program from the original MIDI's first events. Returns whether anything changed.</summary>
    public bool ApplyTo(Midi.MidiSongSettings mix, Midi.MidiFile? file)
    {
        bool changed = false;
        var first = file == null ? null : FirstValues(file);
        for (int ch = 0; ch < 16; ch++)
        {
            var track = mix.Channels[ch];
            if (ChannelMuted[ch]) { track.Mute = true; changed = true; }
            if (ChannelOctave[ch] != 0) { track.Octave = Math.Clamp(ChannelOctave[ch], -2, 2); changed = true; }
            if (first is not { } f) continue;
            // Volume becomes a percent of the file's first volume, or of 100 without one: ini 96
            // over file 64 gives 150; the `> 0` test avoids dividing by zero.
            int defaultVolume = f[ch].volume ?? EliveDefaultVolume;
            if (ChannelVolume[ch] is int volume && volume != defaultVolume && defaultVolume > 0)
            { track.Volume = Math.Clamp((int)Math.Round(volume * 100.0 / defaultVolume), 0, 200); changed = true; }
            int defaultPan = f[ch].pan ?? 64;
            // Without a file pan event, ini pan 0 means unchanged, while ini 80 gives offset 80 -
            // 64 = 16.
            if (ChannelPan[ch] is int pan && pan != (f[ch].pan ?? EliveUnsetPan))
            { track.Pan = Math.Clamp(pan - defaultPan, -64, 63); changed = true; }
            if (ChannelProgram[ch] is int program && program != (f[ch].program ?? EliveDefaultProgram))
            { track.Program = program; track.Bank = 0; changed = true; }
        }
        if (VocalMuted) { mix.SetGuide(false); changed = true; }
        return changed;
    }

    /// <summary>
    /// Scans events in order and keeps each channel's first program change, CC7 volume and CC10
    /// pan; channels without them stay null.
    /// </summary>
    static (int? volume, int? pan, int? program)[] FirstValues(Midi.MidiFile file)
    {
        var first = new (int? volume, int? pan, int? program)[16];
        foreach (var e in file.Events)
            if (e.IsChannel) switch (e.Command)
                {
                    case 0xC0: first[e.Channel].program ??= e.Data1; break;
                    case 0xB0 when e.Data1 == 7: first[e.Channel].volume ??= e.Data2; break;
                    case 0xB0 when e.Data1 == 10: first[e.Channel].pan ??= e.Data2; break;
                }
        return first;
    }
}
