namespace ZALNEVIK.Core.Mixing;

using ZALNEVIK.Core.Midi;

/// <summary>
/// Where a take actually begins and ends: the moment sound appears, with a little margin and a
/// hard floor at zero, and the moment it dies away. It is a measurement taken while the mix
/// passes through, not a filter: the samples are not touched.
/// </summary>
public sealed class SilenceTrim
{
    /// <summary>Below this (amplitude 0–1, the same one the mix reports as peaks) there is no sound.</summary>
    public const float Threshold = 0.004f;

    /// <summary>The window the level is measured over: 10 ms.</summary>
    public const int WindowMs = 10;

    /// <summary>Margin before the first sound and after the last, so that neither attack nor decay is clipped.</summary>
    public const int MarginMs = 100;

    /// <summary>A lead-in or tail shorter than this is not worth moving the clip for.</summary>
    public const int MinSkipMs = 500;

    // The decoded stream arrives in pieces; the window is 10 ms whatever the pieces are.
    private int _sampleRate;
    private int _channels;
    private readonly int _windowSamples;
    private int _inWindow;
    private float _peak;
    private long _window;
    private long _first;
    private long _last;
    private long _samples;

    public SilenceTrim( int sampleRate, int channels )
    {
        _sampleRate = sampleRate;
        _channels = channels;
        // The window counts interleaved samples across all channels, so it closes every 10 ms of
        // audio whatever the channel count: 44100 Hz stereo gives 441 × 2 = 882.
        _windowSamples = Math.Max( 1, sampleRate * WindowMs / 1000 ) * channels;
        // Minus one marks "no sound yet"; window zero is a real first window, so zero cannot mean
        // none.
        _first = _last = -1;
    }

    /// <summary>
    /// Measures the next piece of the mix without touching it.
    /// </summary>
    public void Add( ReadOnlySpan<float> samples )
    {
        foreach ( var s in samples )
        {
            var a = Math.Abs( s );
            if ( a > _peak ) _peak = a;

            // A window may start in one piece and end in the next; the count carries over between
            // calls so pieces of any size give the same windows.
            if ( ++_inWindow == _windowSamples )
                CloseWindow();
        }

        _samples += samples.Length;
    }

    private void CloseWindow()
    {
        // Only the loudest sample of the window decides, so one click above the threshold marks
        // the whole 10 ms as sound.
        if ( _peak >= Threshold )
        {
            // The first sounding window is set once; the last moves forward with every later one.
            if ( _first < 0 ) _first = _window;
            _last = _window;
        }

        _window++;
        _inWindow = 0;
        _peak = 0;
    }

    /// <summary>
    /// First sound, in milliseconds, less the margin and never below zero.
    /// <c>null</c> where there is no sound at all: nothing to move.
    /// </summary>
    public long? StartMs => _first < 0 ? null : Math.Max( 0, _first * WindowMs - MarginMs );

    /// <summary>
    /// Where playback skips to for a take whose sound starts at <paramref name="soundStartMs"/>:
    /// a lead-in shorter than <see cref="MinSkipMs"/> is kept, so the answer is zero.
    /// </summary>
    public static long SkipTo( long soundStartMs ) => soundStartMs < MinSkipMs ? 0 : soundStartMs;

    /// <summary>
    /// Where a take is cut when its sound ends at <paramref name="soundEndMs"/> of
    /// <paramref name="durationMs"/>. No known end, or a silent tail shorter than
    /// <see cref="MinSkipMs"/>, gives zero: the take's own end.
    /// </summary>
    public static long CutAt( long soundEndMs, long durationMs )
        => soundEndMs > 0 && durationMs - soundEndMs >= MinSkipMs ? soundEndMs : 0;

    /// <summary>Where the sound ends — its last window and a hundred milliseconds more, so the decay is not cut.</summary>
    public long? SoundEndMs()
    {
        // A partial window left at the end still counts, so sound in the final few milliseconds is
        // not lost.
        if ( _inWindow > 0 ) CloseWindow();
        // The end is the close of the last sounding window plus the margin: window 299 gives 300 ×
        // 10 + 100 = 3100 ms.
        return _last < 0 ? null : (_last + 1) * WindowMs + MarginMs;
    }

    /// <summary>
    /// First and last sound, in milliseconds, against the measured length.
    /// Neither is a <c>int32</c> on purpose: a take can be an hour long.
    /// </summary>
    public (long Start, long End) Result()
    {
        // Closing the partial window here leaves the counter at zero, so a second call does not
        // close it again.
        if ( _inWindow > 0 ) CloseWindow();

        // Samples are divided by channels before milliseconds are taken, so the length is per
        // frame; 88200 stereo samples at 44100 Hz give 1000 ms.
        var duration = _samples / _channels * 1000 / _sampleRate;
        if ( _first < 0 ) return (0, duration); // silence: leave the clip where the player put it

        // The end is held to the measured length so the margin never reaches past the take.
        return (Math.Max( 0, _first * WindowMs - MarginMs ), Math.Min( duration, (_last + 1) * WindowMs + MarginMs ));
    }

    /// <summary>
    /// The first note-on of the file, less the margin, and its last note turning off, in the file's
    /// own time, then a second and a half more so the decay is not cut. A pedal released after the
    /// last note-off moves the end to the release; a note or pedal still held at the end of the file
    /// runs to the file's end.
    /// </summary>
    public static (long Start, long End) ForMidi( MidiFile file )
    {
        long first = -1;
        var last = 0.0;

        // One counter per key and channel: 16 channels × 128 keys, indexed channel × 128 + key.
        var notes = new int[128 * 16];
        var down = new bool[16];
        var sounding = 0;

        foreach ( var e in file.Events )
        {
            if ( !e.IsChannel ) continue;

            // A note-on with velocity zero is a note-off.
            var on = e.IsNoteOn;
            // Command 128 is note-off and 144 note-on; velocity zero on 144 counts as off.
            var off = e.Command == 128 || (e.Command == 144 && e.Data2 == 0);
            // Only the first note-on sets the start, taken back by the margin and held at zero.
            if ( on && first < 0 ) first = Math.Max( 0, (long)e.Ms - MarginMs );

            if ( on || off )
            {
                last = e.Ms;

                // Percussion (channel 10) is not counted as held.
                if ( e.Channel != 9 )
                {
                    // The key is masked to seven bits so it stays inside its channel's 128 slots.
                    var key = e.Channel * 128 + (e.Data1 & 127);
                    if ( on )
                    {
                        notes[key]++;
                        sounding++;
                    }
                    else if ( notes[key] > 0 )
                    {
                        notes[key]--;
                        sounding--;
                    }
                }
            }
            else if ( e.Command == 176 && e.Data1 == 64 )
            {
                // Controller 64 is the sustain pedal; 64 and above is down.
                var pedalDown = e.Data2 >= 64;
                // Only a release of a pedal that was down moves the end, and never earlier than
                // the last note event.
                if ( down[e.Channel] && !pedalDown ) last = Math.Max( last, e.Ms );
                down[e.Channel] = pedalDown;
            }
        }

        if ( first < 0 ) return (0, file.DurationMs + MidiSequencer.TailMs); // nothing: leave it where it was

        // Something still sounding, or a pedal still down, at the end: the file's end is the take's end.
        var at = sounding > 0 || down.Contains( true ) ? file.DurationMs : Math.Min( file.DurationMs, (long)Math.Round( last ) );
        return (first, at + MidiSequencer.TailMs);
    }
}
