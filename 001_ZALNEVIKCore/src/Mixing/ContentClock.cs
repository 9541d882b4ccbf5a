namespace ZALNEVIK.Core.Mixing;

/// <summary>
/// Where a deck is in its song, by engine frame. The read head moves as blocks are rendered,
/// at the deck's tempo; each stretch rendered at one tempo from one position is kept as an
/// anchor, so the song position of a frame heard later (after the output's latency) is still
/// known across tempo changes, pauses and seeks.
/// </summary>
public sealed class ContentClock
{
    private const int MaxAnchors = 64;

    private readonly double _msPerFrame;
    private readonly List<Anchor> _anchors = [];
    private double _ms;
    private bool _jumped = true;

    public ContentClock(int mixRate) => _msPerFrame = 1000.0 / mixRate;

    /// <summary>Song position at the read head, in ms (negative during a pre-roll).</summary>
    public double ReadPositionExactMs => _ms;

    public long ReadPositionMs => (long)Math.Floor(_ms);

    /// <summary>
    /// Song position of an engine frame. A frame before every anchor is at the first anchor's
    /// start; one past the end of a stretch (the deck paused) stays at that stretch's end. With no
    /// anchors, the read head.
    /// </summary>
    public long ContentMsAt(long playedFrame)
    {
        if (_anchors.Count == 0) return ReadPositionMs;
        int i = _anchors.Count - 1;
        while (i > 0 && _anchors[i].Frame > playedFrame) i--;
        var a = _anchors[i];
        long into = Math.Clamp(playedFrame - a.Frame, 0, a.Frames);
        return (long)Math.Floor(a.Ms + into * _msPerFrame * a.Tempo);
    }

    /// <summary>
    /// <paramref name="frames"/> engine frames from <paramref name="startFrame"/> were rendered at
    /// <paramref name="tempo"/>: the read head moves on by their song time.
    /// </summary>
    public void Advance(long startFrame, int frames, double tempo)
    {
        if (frames <= 0) return;
        var last = _anchors.Count > 0 ? _anchors[^1] : default;
        // A new stretch starts after a seek, a gap (pause, count-in) or a tempo change.
        if (_jumped || _anchors.Count == 0 || last.Frame + last.Frames != startFrame || last.Tempo != tempo)
        {
            if (_anchors.Count == MaxAnchors) _anchors.RemoveAt(0);
            _anchors.Add(new Anchor(startFrame, _ms, tempo, 0));
            _jumped = false;
        }
        _anchors[^1] = _anchors[^1] with { Frames = _anchors[^1].Frames + frames };
        _ms += frames * _msPerFrame * tempo;
    }

    /// <summary>
    /// Moves the read head to <paramref name="ms"/>. Anchors already rendered are kept, unless
    /// <paramref name="clearAnchors"/>, so frames still on their way out keep their position.
    /// </summary>
    public void Reset(long ms, bool clearAnchors)
    {
        _ms = ms;
        _jumped = true;
        if (clearAnchors) _anchors.Clear();
    }

    /// <summary>Back to the start, with nothing rendered.</summary>
    public void Clear() => Reset(0, true);

    private readonly record struct Anchor(long Frame, double Ms, double Tempo, long Frames);
}
