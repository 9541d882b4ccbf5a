namespace ZALNEVIK.Core.Midi;

/// <summary>A beat of the midi file, in milliseconds, and whether it opens a measure.</summary>
public readonly record struct Beat( double Ms, bool Downbeat );

/// <summary>
/// <para>
/// The song's beat, taken once: every beat of the file in milliseconds, and which of them open a
/// measure — read from its time signatures, so "3/4" and "6/8" count their own accents rather
/// than marking every fourth beat.
/// </para>
/// <para>A file with SMPTE timing has no measure at all, so that answers with none rather than guesses.</para>
/// </summary>
public sealed class BeatGrid
{
    private readonly Beat[] _beats;
    private readonly int[] _perBar;

    private BeatGrid ( Beat[] beats, int[] perBar )
    {
        _beats = beats;
        _perBar = perBar;
    }

    public int Count => _beats.Length;
    public Beat this[int index] => _beats[index];

    /* The most beats one grid holds, so a file that claims an absurd length cannot fill memory. */
    private const int MaxBeats = 200_000;

    public static BeatGrid From ( MidiFile file )
    {
        // Bit 15 of the division marks SMPTE timing, which has no ticks per quarter note.
        if ( (file.Division & 0x8000) != 0 ) return Empty;

        // A division of zero would give no beat length, so 480 ticks per quarter stands in.
        var tpq = file.Division > 0 ? file.Division : 480;
        var changes = Changes( file.TimeSignatures );

        var beats = new List<Beat>();
        var perBar = new List<int>();

        var signature = new TimeSignature( 0, 4, 4 );
        var next = 0;
        var inBar = 0;
        long tick = 0;
        // The cap ends the loop even when the file's length never stops it.
        while ( beats.Count < MaxBeats )
        {
            // A new signature restarts the count, so the beat at the change is a downbeat.
            while ( next < changes.Count && changes[next].Tick <= tick ) { signature = changes[next++]; inBar = 0; }

            var (unit, perMeasure) = Unit( signature, tpq );
            var ms = file.TempoMap.TickToMs( tick );
            // Half a millisecond of slack keeps a beat landing on the file's last moment.
            if ( ms > file.DurationMs + 0.5 ) break;

            beats.Add( new Beat( ms, inBar == 0 ) );
            perBar.Add( perMeasure );
            inBar = (inBar + 1) % perMeasure;

            /* A beat never runs past a signature change: the next beat starts at the change,
             * and the new meter opens a measure there. */
            var advance = tick + unit;
            if ( next < changes.Count && changes[next].Tick < advance ) advance = changes[next].Tick;
            tick = advance;
        }

        return new BeatGrid( beats.ToArray(), perBar.ToArray() );
    }

    private static List<TimeSignature> Changes ( IEnumerable<TimeSignature> all )
    {
        var changes = new List<TimeSignature>();
        var last = new TimeSignature( 0, 4, 4 );

        // Several signatures at one tick: the one written last counts. A signature equal to the
        // one before it is no change.
        foreach ( var change in all.GroupBy( m => m.Tick ).OrderBy( g => g.Key ).Select( g => g.Last() ) )
        {
            // Signatures equal to the one in force are dropped so they do not restart the measure.
            if ( change.Numerator == last.Numerator && change.Denominator == last.Denominator ) continue;
            changes.Add( last = change );
        }

        return changes;
    }

    /// <summary>Beat length in ticks and beats per measure. Compound meters (6/8, 9/8, 12/8) count in dotted beats; others count every unit: 7/8 is seven.</summary>
    private static (long Unit, int PerMeasure) Unit ( TimeSignature signature, int tpq )
    {
        // Ticks per beat unit: at 480 tpq a quarter is 480 and an eighth 240; never below one
        // tick.
        var unit = Math.Max( 1, tpq * 4L / signature.Denominator );
        // 6/8 at 480 tpq gives two beats of 720 ticks; 3/8 is not compound and counts three
        // eighths.
        return signature.Denominator >= 8 && signature.Numerator >= 6 && signature.Numerator % 3 == 0
            ? (unit * 3, signature.Numerator / 3)
            : (unit, signature.Numerator);
    }

    /// <summary>The first beat at or after <paramref name="ms"/>; <c>Count</c> when there is none.</summary>
    public int FirstIndexAtOrAfter ( double ms )
    {
        var lo = 0;
        var hi = _beats.Length;
        while ( lo < hi )
        {
            var mid = (lo + hi) / 2;
            if ( _beats[mid].Ms < ms ) lo = mid + 1;
            else hi = mid;
        }

        return lo;
    }

    /// <summary>
    /// Counts <paramref name="bars"/> measures leading up to the beat at or after
    /// <paramref name="startMs"/>, spaced by the beat gap there, with the first beat of each
    /// measure marked. Empty when there are no bars or no beat to count to.
    /// </summary>
    public IReadOnlyList<Beat> CountIn ( double startMs, int bars )
    {
        // Half a millisecond back lets a start a hair after a beat still count to that beat.
        var idx = FirstIndexAtOrAfter( startMs - 0.5 );
        if ( bars <= 0 || idx >= _beats.Length ) return [];

        var start = _beats[idx].Ms;

        /* The gap is the one after the start beat, or the one before it at the file's last beat;
         * 500 ms when the file has a single beat. */
        var gap = idx + 1 < _beats.Length
            ? _beats[idx + 1].Ms - start
            : idx > 0 ? start - _beats[idx - 1].Ms : 500.0;

        var per = _perBar[idx];
        var count = bars * per;
        var items = new Beat[count];
        // Beats are written earliest first; a beat is a downbeat when its distance from the start
        // is a whole number of measures, so with 2 bars of 4 the first is at −8 gaps and marked.
        for ( var i = count; i >= 1; i-- ) items[count - i] = new Beat( start - i * gap, i % per == 0 );
        return items;
    }

    /// <summary>A grid with no beats, for files whose timing has no measures.</summary>
    public static readonly BeatGrid Empty = new BeatGrid( [], [] );
}
