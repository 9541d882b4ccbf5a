namespace ZALNEVIK.Core.Recording;

// Intervalli di pausa di una registrazione, in frame del bus: i frame che vi cadono vanno scartati
public sealed class RecordingPauses
{
    /// <summary>
    /// Frame numbers may come from other threads than the one pausing and resuming, so every access
    /// holds the lock.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<(long Start, long End)> _pauses = []; // end = long.MaxValue se in pausa adesso

    public bool IsPaused
    {
        get { lock (_lock) { return _pauses.Count > 0 && _pauses[^1].End == long.MaxValue; } }
    }

    public void Pause(long frame)
    {
        lock (_lock)
        {
            // Pausing twice in a row keeps the first start.
            if (_pauses.Count == 0 || _pauses[^1].End != long.MaxValue)
            {
                _pauses.Add((frame, long.MaxValue));
            }
        }
    }

    public void Resume(long frame)
    {
        lock (_lock)
        {
            // A resume with no open pause is ignored.
            if (_pauses.Count == 0 || _pauses[^1].End != long.MaxValue)
            {
                return;
            }
            var (start, _) = _pauses[^1];
            if (frame <= start)
            {
                // Pausa e riprendi sullo stesso frame: niente intervallo nullo
                _pauses.RemoveAt(_pauses.Count - 1);
            }
            else
            {
                _pauses[^1] = (start, frame);
            }
        }
    }

    public bool Contains(long frame)
    {
        lock (_lock)
        {
            return _pauses.Any(p => frame >= p.Start && frame < p.End);
        }
    }

    // I pezzi non in pausa (offset dall'inizio, frame) di un blocco di frames frame che comincia a start
    public List<(int Offset, int Frames)> Kept(long start, int frames)
    {
        var result = new List<(int, int)>();
        var end = start + frames;
        var cursor = start;
        lock (_lock)
        {
            foreach (var (from, to) in _pauses.OrderBy(p => p.Start))
            {
                if (to <= cursor || from >= end)
                {
                    continue;
                }
                if (from > cursor)
                {
                    result.Add(((int)(cursor - start), (int)(from - cursor)));
                }
                // Overlapping intervals only move the cursor forward, so no frame is kept twice.
                cursor = Math.Max(cursor, Math.Min(to, end));
            }
        }
        if (cursor < end)
        {
            result.Add(((int)(cursor - start), (int)(end - cursor)));
        }
        return result;
    }

    /// <summary>
    /// A range that is empty or reversed gives zero.
    /// </summary>
    public long KeptFrames(long start, long end) =>
        end > start ? Kept(start, (int)(end - start)).Sum(k => (long)k.Frames) : 0;
}
