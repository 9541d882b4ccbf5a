using System.Text;

namespace ZALNEVIK.Core.Midi;

public readonly record struct TimeSignature(long Tick, int Numerator, int Denominator);

/// Mappa tick→millisecondi (linea dei tempi). Mantiene la precisione sub-millisecondo
/// (numero, non interi): accumulare arrotondati fa derivare il sync.
public sealed class TempoMap
{
    private readonly long[] _ticks;
    private readonly double[] _ms;
    private readonly double[] _msPerTick;

    public TempoMap(IReadOnlyList<(long Tick, int MicrosPerQuarter)> tempos, int division)
    {
        if ((division & 0x8000) != 0)
        {
            // Division SMPTE: niente tick di nota, niente cambi di tempo.
            var fps = -(sbyte)(division >> 8);
            // 29 = drop-frame 30fps; 25/24, le altre.
            double framesPerSecond = fps == 29 ? 29.97 : (double)fps, ticksPerSecond = Math.Max(1d, framesPerSecond * (division & 0xff));
            _ticks = [0]; _ms = [0]; _msPerTick = [1000d / ticksPerSecond];
            return;
        }

        // Zero (or a non-positive) division would divide by zero below, so it falls back to 480.
        var div = division > 0 ? division : 480;
        var ticks = new List<long> { 0 };
        var ms = new List<double> { 0 };
        var msPerTick = new List<double> { 500d / div }; // 120 BPM finché non si dice altro
        foreach (var (tick, mpq) in tempos.OrderBy(t => t.Tick))
        {
            var curTick = ticks[^1];
            // Segment start in ms = previous start + elapsed ticks × previous rate. Example:
            // division 480 at the default 120 BPM gives 500/480 ms per tick, so a change at tick
            // 960 lands at 1000 ms.
            var atMs = ms[^1] + ((tick - curTick) * msPerTick[^1]);
            if (tick == curTick)
                msPerTick[^1] = mpq / 1000d / div; // tempo nello stesso istante: vince l'ultimo
            else
            {
                ticks.Add(tick);
                ms.Add(atMs);
                msPerTick.Add(mpq / 1000d / div);
            }
        }
        _ticks = ticks.ToArray();
        _ms = ms.ToArray();
        _msPerTick = msPerTick.ToArray();
    }

    public double TickToMs(long tick)
    {
        // Exact hit returns that segment. Otherwise ~i is the insertion point and ~i - 1 is the
        // last segment starting before tick. _ticks[0] is 0, so negative ticks give -1 and would
        // overrun.
        var i = Array.BinarySearch(_ticks, tick);
        if (i < 0) i = ~i - 1;
        return _ms[i] + ((tick - _ticks[i]) * _msPerTick[i]);
    }
}

/// Parser .mid: tutta la timeline delle tracce (note-off inclusi), vLQ fino a 4 byte,
/// running status (conservato anche tra meta/sysex), tempo map per tick→ms, signature
/// e nomi traccia. Si legge tutto in memoria.
public sealed class MidiFile
{
    /// Estensioni file musica di tutta l'app: SQL (libreria, generatori), scansione
    /// cartelle, import. Qui per non ripetere il set in ogni punto.
    public static readonly string[] Extensions = [".mid", ".midi", ".kar", ".rmi"];

    /// Il file è musica di questa app? (tutte le query/visite partono da qui.)
    public static bool IsMidiPath(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// Condizione SQL sulla colonna path: "(path LIKE '%.mid' OR ...)" — una sola fonte
    /// per la query della libreria e i suoi contatori.
    public static string SqlCondition(string pathColumn) => "(" + string.Join(" OR ", Extensions.Select(e => pathColumn + " LIKE '%" + e + "'")) + ")";

    private readonly record struct RawEvent(long Tick, long Order, int Track, byte Status, byte Data1, byte Data2, byte MetaType, byte[]? Bytes);

    public int Format { get; private init; }
    /// <summary>
    /// Ordering key: the track index sits in the high 32 bits and the read counter in the low bits.
    /// Sorting by Order therefore keeps same-tick events in file order within a track, and puts
    /// lower tracks first across tracks.
    /// </summary>
    public int TrackCount { get; private init; }
    /// Ordinati per (tick, ordine di lettura) — NON per tipo: un evento posato tra due
    /// note nello stesso tick deve rimanere *tra* quelle note, altrimenti un consumer
    /// realtime lo riceve *dopo* e il risultato diverge dal file.
    public IReadOnlyList<MidiEvent> Events { get; private init; } = [];
    public TempoMap TempoMap { get; private init; } = new([], 480);
    public int Division { get; private init; } = 480;
    public IReadOnlyList<TimeSignature> TimeSignatures { get; private init; } = [];
    public IReadOnlyList<string> TrackNames { get; private init; } = [];
    public long DurationMs { get; private init; }

    public static MidiFile Load(string path) => Parse(File.ReadAllBytes(path));

    public static MidiFile Parse(byte[] data)
    {
        // The header is searched for only in the first 64 KiB, so files with a leading wrapper are
        // still found.
        var p = IndexOf(data, "MThd"u8, 0, Math.Min(data.Length, 64 * 1024));
        if (p < 0 || p + 14 > data.Length) throw new InvalidDataException("Non è un file MIDI.");
        // Header length is capped at 64 and raised to at least 6 below. This keeps a corrupt
        // length from skipping past the tracks, while still reading format/division at fixed
        // offsets.
        var hlen = (int)Math.Min(BigEndian32(data, p + 4), 64);
        var format = BigEndian16(data, p + 8);
        var division = BigEndian16(data, p + 12);
        p += 8 + Math.Max(hlen, 6);

        var raw = new List<RawEvent>();
        var names = new List<string>();
        var tracks = 0;
        while (p + 8 <= data.Length)
        {
            if (!"MTrk"u8.SequenceEqual(data.AsSpan(p, 4)))
            {
                var len = BigEndian32(data, p + 4);
                // For a non-MTrk chunk, its declared length is used only when the id is printable
                // and the chunk fits in the data. Otherwise the parser scans forward for the next
                // "MTrk" from p + 1.
                var next = IsAsciiId(data, p) && p + 8 + len <= data.Length ? p + 8 + (int)len : IndexOf(data, "MTrk"u8, p + 1, data.Length);
                if (next < 0) break;
                p = next;
                continue;
            }
            var trackLen = BigEndian32(data, p + 4);
            var pos = p + 8;
            // Clamped to the data end, so a track with an oversized length is still read as far as
            // it goes.
            var end = (int)Math.Min(data.Length, pos + trackLen);
            var after = ReadTrack(data, pos, end, tracks, raw, out var name);
            names.Add(name);
            tracks++;
            // Lunghezze sbagliate: il parser non si fida del length e resincronizza
            // al prossimo "MTrk" reale. "MTrk" dentro i dati è possibile in teoria
            // (rarissimo in pratica).
            if (end + 8 <= data.Length && "MTrk"u8.SequenceEqual(data.AsSpan(end, 4)))
                p = end;
            else
            {
                var next = IndexOf(data, "MTrk"u8, after, data.Length);
                if (next < 0) break;
                p = next;
            }
        }
        if (tracks == 0) throw new InvalidDataException("Il file MIDI non ha tracce.");

        // Ordine per (tick, ordine di lettura): conservare l'ordine dei pari-tick
        // è requisito (vedi sopra).
        raw.Sort((a, b) => a.Tick == b.Tick ? a.Order.CompareTo(b.Order) : a.Tick.CompareTo(b.Tick));

        var tempoMap = new TempoMap(
            [.. raw
                .Where(e => e.Status == 255 && e.MetaType == 0x51 && e.Bytes is { Length: >= 3 })
                .Select(e => (e.Tick, (e.Bytes![0] << 16) | (e.Bytes[1] << 8) | e.Bytes[2]))
                .Where(t => t.Item2 > 0)],
            division);
        // Denominatore con tetto: l'esponente oltre 6 (denominatore oltre 64) è già
        // fuori da ogni tempo musicale e si scarta.
        var timeSigs = raw
            .Where(e => e.Status == 255 && e.MetaType == 0x58 && e.Bytes is { Length: >= 2 } && e.Bytes[0] > 0 && e.Bytes[1] <= 6)
            .Select(e => new TimeSignature(e.Tick, e.Bytes![0], 1 << e.Bytes[1]))
            .ToList();

        var events = new MidiEvent[raw.Count];
        double durationMs = 0;
        for (var i = 0; i < raw.Count; i++)
        {
            var e = raw[i];
            var ms = tempoMap.TickToMs(e.Tick);
            events[i] = new MidiEvent(e.Tick, ms, e.Track, e.Status, e.Data1, e.Data2, e.MetaType, e.Bytes);
            // Events are sorted, so the last channel event seen has the largest time. Meta events
            // such as a trailing end-of-track are ignored.
            if (e.Status is >= 0x80 and < 0xF0) durationMs = ms; // fine = evento di canale più tardi
        }
        return new MidiFile
        {
            Format = format,
            TrackCount = tracks,
            Events = events,
            TempoMap = tempoMap,
            Division = division,
            TimeSignatures = timeSigs,
            TrackNames = names,
            DurationMs = (long)Math.Round(durationMs),
        };
    }

    /// Legge una traccia dentro `raw`; ritorna la posizione dopo l'End of Track.
    private static int ReadTrack(byte[] d, int pos, int end, int track, List<RawEvent> raw, out string name)
    {
        name = "";
        long tick = 0;
        byte running = 0;
        long order = (long)track << 32; // traccia negli 32 alti, lettura nei bassi: niente scavalco
        while (pos < end)
        {
            if (!ReadVlq(d, ref pos, end, out var delta)) break;
            tick += delta;
            if (pos >= end) break;
            var status = d[pos];

            if (status == 0xFF)
            {
                if (pos + 2 > end) break;
                var metaType = d[pos + 1];
                pos += 2;
                // Checking pos + len > end before slicing stops a corrupt length from reading past
                // the track or throwing.
                if (!ReadVlq(d, ref pos, end, out var len) || pos + len > end) break;
                var bytes = d.AsSpan(pos, (int)len).ToArray();
                pos += (int)len;
                if (metaType == 0x2F) return pos; // fine traccia
                if (metaType == 0x03 && name.Length == 0) name = Latin1(bytes).Trim();
                raw.Add(new(tick, order++, track, 0xFF, 0, 0, metaType, bytes));
            }
            else if (status is 0xF0 or 0xF7)
            {
                pos++;
                if (!ReadVlq(d, ref pos, end, out var len) || pos + len > end) break;
                var bytes = d.AsSpan(pos, (int)len);
                pos += (int)len;
                // Si conserva solo F0: un F7 è quasi sempre un resto di un F0 spezzato
                // a blocchi.
                if (status == 0xF0)
                {
                    // The trailing F7 terminator is stripped, so Bytes holds only the sysex
                    // payload.
                    if (bytes.Length > 0 && bytes[^1] == 0xF7)
                    {
                        bytes = bytes[..^1];
                    }
                    raw.Add(new(tick, order++, track, 0xF0, 0, 0, 0, bytes.ToArray()));
                }
            }
            else if (status > 0xF0)
            {
                // System common/realtime: salto lo status e i suoi byte di dati.
                var dataLen = status switch { 0xF1 or 0xF3 => 1, 0xF2 => 2, _ => 0 };
                pos += 1 + dataLen;
            }
            else
            {
                // Running status is only updated by channel voice messages. Meta, sysex and system
                // messages leave it untouched.
                if (status >= 0x80) { running = status; pos++; }         // nuova voce
                else if (running == 0) { pos++; continue; }              // running status iniziale mancante: salto
                else status = running;
                var st = status & 0xF0;
                var two = st != 0xC0 && st != 0xD0;
                var need = two ? 2 : 1;
                if (pos + need > end) break;
                var d1 = d[pos];
                var d2 = two ? d[pos + 1] : (byte)0;
                // A data byte with the high bit set means the message is broken. Running status is
                // dropped and the loop continues without consuming, so that byte is reread as a
                // status.
                if (d1 >= 0x80 || d2 >= 0x80) { running = 0; continue; }      // dati con MSB=1: abort voce
                pos += need;
                raw.Add(new(tick, order++, track, status, d1, d2, 0, null));
            }
        }
        return pos;
    }

    /// vLQ MIDI: fino a 4 byte (28 bit), oltre si tronca; false se il byte di stop non
    /// arriva prima della fine.
    private static bool ReadVlq(byte[] d, ref int pos, int end, out long value)
    {
        value = 0;
        for (var i = 0; i < 4; i++)
        {
            if (pos >= end) return false;
            var b = d[pos++];
            // Each byte adds 7 bits. Example: 0x81 0x00 gives 128.
            value = (value << 7) | (uint)(b & 0x7f);
            if ((b & 0x80) == 0) return true;
        }
        // After four continuation bytes the value is returned as read. The next byte is then
        // parsed as status.
        return true; // 5ª cifra: troncato, ok
    }

    private static int BigEndian16(byte[] d, int p) => (d[p] << 8) | d[p + 1];
    private static long BigEndian32(byte[] d, int p) => ((long)d[p] << 24) | ((long)d[p + 1] << 16) | ((long)d[p + 2] << 8) | d[p + 3];

    /// 4 byte tutti nel range stampabile (0x20–0x7E) = id di chunk testuale.
    private static bool IsAsciiId(byte[] d, int p) => !d.AsSpan(p, 4).ContainsAnyExceptInRange((byte)0x20, (byte)0x7E);
    private static string Latin1(byte[] b) => Encoding.Latin1.GetString(b);
    private static int IndexOf(byte[] d, ReadOnlySpan<byte> what, int from, int to)
    {
        // An empty or inverted range returns -1 and never slices out of bounds.
        if (from < 0 || from >= to) return -1;
        var i = d.AsSpan(from, Math.Min(to, d.Length) - from).IndexOf(what);
        return i < 0 ? -1 : from + i;
    }
}
