namespace ZALNEVIK.Core.Midi;

/// <summary>How two clocks relate: the deck's content clock and the wall clock, both in ms.
/// A wall time T reads content <c>RefContentMs + (T − RefWallMs) × Tempo</c>.</summary>
public readonly record struct DeckTiming(double RefWallMs, double RefContentMs, double Tempo, bool CountingIn);

/// <summary>One click of the synthesized metronome. <c>WallMs</c> is in the clock's own wall timebase, ready to schedule onto the emission clock.</summary>
public readonly record struct Click(double WallMs, bool Accent);

/// <summary>
/// Replays a deck's beat grid into the clicks to sound before wall-clock time T.
/// Pure arithmetic, no clock.
/// </summary>
/// <remarks>
/// When the content clock jumps backwards by more than 100 ms, <c>_lastMs</c> resets to -∞
/// and the whole range is collected, so no beat of the new range is skipped as already sounded.
/// </remarks>
public sealed class MetronomeSchedule
{
    private const double JumpBackMs = 100;

    private BeatGrid? _grid;
    /// <summary>
    /// Negative infinity means no beat has sounded yet, so the first beat in range is always taken.
    /// </summary>
    private double _lastMs = double.NegativeInfinity;

    /// <summary>Delay added to every click's wall time, to line it up with the output latency.</summary>
    public double DelayMs { get; set; }

    /// <summary>Discards the per-grid state.</summary>
    public void Reset()
    {
        _grid = null;
        _lastMs = double.NegativeInfinity;
    }

    /// <summary>Adds to <paramref name="clicks"/> the clicks covering wall times [<paramref name="fromWallMs"/>, <paramref name="toWallMs"/>), in content-time order.</summary>
    public void Collect(BeatGrid grid, IReadOnlyList<Beat> countIn, DeckTiming t,
        double fromWallMs, double toWallMs, List<Click> clicks)
    {
        // A stopped or reversed tempo gives no mapping from content back to wall time.
        if (t.Tempo <= 0) return;
        // A new grid object starts a fresh run; grids are compared by reference, not content.
        if (!ReferenceEquals(grid, _grid))
        {
            _grid = grid;
            _lastMs = double.NegativeInfinity;
        }

        // Subtracting DelayMs looks up content earlier, and Take adds it back, so each click
        // sounds DelayMs later than its beat.
        var from = ContentAt(t, fromWallMs - DelayMs);
        var to = ContentAt(t, toWallMs - DelayMs);
        // Small backward jitter is absorbed by the _lastMs check, but a real seek back re-opens
        // the range.
        if (to < _lastMs - JumpBackMs) _lastMs = double.NegativeInfinity;

        // The count-in occupies content before the body's first beat.
        if (t.CountingIn)
            foreach (var b in countIn)
                Take(b, t, from, to, clicks);

        // While counting in, the body is taken from RefContentMs on, never before it.
        var i = grid.FirstIndexAtOrAfter(Math.Max(from, t.CountingIn ? t.RefContentMs : from));
        while (i < grid.Count && grid[i].Ms < to)
        {
            Take(grid[i], t, from, to, clicks);
            i++;
        }
    }

    private void Take(Beat b, DeckTiming t, double from, double to, List<Click> clicks)
    {
        // The _lastMs check keeps a beat from sounding twice when overlapping windows are
        // collected.
        if (b.Ms < from || b.Ms >= to || b.Ms <= _lastMs) return;
        _lastMs = b.Ms;
        // Inverse of ContentAt: at Tempo 2, a beat 1000 ms of content past RefContentMs falls 500
        // ms of wall time past RefWallMs.
        clicks.Add(new Click(t.RefWallMs + (b.Ms - t.RefContentMs) / t.Tempo + DelayMs, b.Downbeat));
    }

    private static double ContentAt(DeckTiming t, double wallMs) => t.RefContentMs + (wallMs - t.RefWallMs) * t.Tempo;
}
