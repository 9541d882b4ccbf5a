namespace ZALNEVIK.Core.Effects;

/// <summary>
/// A small stereo ring carrying the monitored voice from the callback that writes it to the one
/// that reads it frame for frame.
/// </summary>
public sealed class DirectBlock
{
    private readonly int _max;
    private readonly object _sync = new();
    private readonly float[] _ring;
    private int _start;
    private int _count;

    public DirectBlock(int maxFrames)
    {
        _max = maxFrames;
        _ring = new float[2 * _max];
    }

    public int Frames { get { lock (_sync) return _count; } }

    public void Write(ReadOnlySpan<float> stereo)
    {
        // Frames are stereo pairs; an odd trailing sample is ignored.
        int frames = stereo.Length / 2;
        lock (_sync)
        {
            // A block larger than the whole ring keeps only its newest _max frames.
            if (frames > _max)
            {
                stereo = stereo.Slice(2 * (frames - _max));
                frames = _max;
            }

            // when the ring is full the oldest frames go.
            int drop = Math.Max(0, _count + frames - _max);
            // Makes room by moving the start past the oldest frames before appending, so the count
            // never exceeds _max.
            _start = (_start + drop) % _max;
            _count -= drop;

            for (int i = 0; i < frames; i++)
            {
                // New frames go right after the ones still unread, wrapping around the ring.
                int j = 2 * ((_start + _count + i) % _max);
                _ring[j] = stereo[2 * i];
                _ring[j + 1] = stereo[2 * i + 1];
            }
            _count += frames;
        }
    }

    /// <summary>If the writer is behind, whatever is not there is simply left out this block.</summary>
    public void ReadAdd(Span<float> mix, int frames)
    {
        lock (_sync)
        {
            // Reads at most what is there; mix frames beyond that are left untouched, not zeroed.
            int take = Math.Min(frames, _count);
            for (int i = 0; i < take; i++)
            {
                int j = 2 * ((_start + i) % _max);
                mix[2 * i] += _ring[j];
                mix[2 * i + 1] += _ring[j + 1];
            }
            _start = (_start + take) % _max;
            _count -= take;
        }
    }
}
