namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Carries the processed monitor across two devices running on different clocks.
/// </summary>
/// <remarks>
/// The reader steps through the ring at the nominal rate ratio, nudged by up to half a percent
/// according to how far the smoothed fill sits from the target, and interpolates linearly between
/// frames. The target follows the largest blocks recently written and read. A reader that falls
/// too far behind jumps ahead; one that runs dry primes again.
/// </remarks>
public sealed class LiveBuffer
{
    /// <summary>
    /// The reader rate stays within half a percent of nominal, small enough not to be heard as
    /// pitch.
    /// </summary>
    private const double MaxCorrection = 0.005;
    private const double Gain = 0.2;
    private const double MarginMs = 3;
    private const double MaxExcessMs = 100;

    private readonly float[] _ring;
    private readonly int _capacity;
    private readonly int _inRate, _outRate;

    // in frames counted from the start, never wrapped
    private long _written;
    private double _readPos;

    private WindowMax _maxWrite, _maxRead;

    private readonly object _sync = new();
    private bool _priming = true;

    // smoothed fill, negative until it is first set.
    private double _fillAverage = -1;

    public LiveBuffer(int inRate, int outRate)
    {
        _inRate = inRate;
        _outRate = outRate;
        // Two seconds of input frames, stereo interleaved.
        _capacity = inRate * 2; // 2 s
        _ring = new float[2 * _capacity];
    }

    public int InRate => _inRate;
    public int OutRate => _outRate;

    /// <summary>Reads that had nothing and gave silence instead.</summary>
    public int Underruns { get; private set; }

    public double TargetFrames { get { lock (_sync) return Target(); } }
    public double LatencyMs => TargetFrames * 1000 / _inRate;

    /// <summary>How much written audio the reader has not reached, so the monitor can show a bar.</summary>
    public double Fill { get { lock (_sync) return _written - _readPos; } }

    public void Write(ReadOnlySpan<float> stereo)
    {
        int frames = stereo.Length / 2;
        if (frames == 0) return;

        lock (_sync)
        {
            // of a block bigger than a quarter of the ring only the most recent quarter is kept.
            if (frames > _capacity / 4)
            {
                // Keeps a quarter of the ring as interleaved samples, hence times 2.
                int keep = _capacity / 4 * 2;
                stereo = stereo[(stereo.Length - keep)..];
            }

            frames = stereo.Length / 2;
            _maxWrite.Add(frames);
            // Positions are absolute frame counts; modulo capacity gives the ring slot, and the
            // copy splits where it wraps.
            int at = (int)(_written % _capacity);
            int first = Math.Min(frames, _capacity - at);
            stereo[..(2 * first)].CopyTo(_ring.AsSpan(2 * at));

            if (first < frames) stereo[(2 * first)..].CopyTo(_ring.AsSpan());

            _written += frames;

            double target = Target();

            // when the reader is stuck or too far behind, skip ahead rather than play something old.
            if (_written - _readPos > Math.Min(_capacity * 0.9, target + MaxExcessMs * _inRate / 1000))
            {
                _readPos = _written - target;
                _fillAverage = target;
            }
        }
    }

    public void ReadAdd(Span<float> stereo, int frames) => Read(stereo, frames, add: true);
    public void Read(Span<float> stereo, int frames) => Read(stereo, frames, add: false);

    private void Read(Span<float> stereo, int frames, bool add)
    {
        lock (_sync)
        {
            // The nominal ratio between the two devices.
            double ratio = (double)_inRate / _outRate;
            _maxRead.Add(frames);

            double target = Target();
            double fill = _written - _readPos;

            // priming until a fill the size of the target is there, and reset to it
            if (_priming)
            {
                // Output stays silent until a full target's worth is buffered; in add mode the mix
                // is left untouched.
                if (fill < target)
                {
                    if (!add) stereo.Slice(0, 2 * frames).Clear();
                    return;
                }
                _priming = false;
                _readPos = _written - target;
                _fillAverage = target;
                fill = target;
            }

            // the fill is smoothed so that block jitter does not move the ratio.
            _fillAverage = _fillAverage < 0 ? fill : _fillAverage + (fill - _fillAverage) * 0.05;

            // Fill error in seconds of input; at Gain 0.2 the half percent cap is reached at 25 ms
            // off target.
            double error = (_fillAverage - target) / _inRate;
            double wanted = ratio * (1 + Math.Clamp(error * Gain, -MaxCorrection, MaxCorrection));

            for (int i = 0; i < frames; i++)
            {
                // The next interpolation point must already be written; otherwise the rest is
                // silence and priming starts over.
                if (_readPos + 1 >= _written)
                {
                    if (!add) stereo.Slice(2 * i, 2 * (frames - i)).Clear();
                    _priming = true;
                    Underruns++;
                    return;
                }

                long p = (long)_readPos;

                float f = (float)(_readPos - p);
                int a = (int)(p % _capacity);
                int b = a + 1 == _capacity ? 0 : a + 1;

                float left = _ring[2 * a] + (_ring[2 * b] - _ring[2 * a]) * f;
                float right = _ring[2 * a + 1] + (_ring[2 * b + 1] - _ring[2 * a + 1]) * f;

                if (add)
                {
                    stereo[2 * i] += left;
                    stereo[2 * i + 1] += right;
                }
                else
                {
                    stereo[2 * i] = left;
                    stereo[2 * i + 1] = right;
                }

                _readPos += wanted;
            }
        }
    }

    /// <summary>The largest blocks written and read recently, in input frames, plus a frame and a few milliseconds of margin.</summary>
    private double Target()
        => _maxWrite.Value + _maxRead.Value * (double)_inRate / _outRate + 1 + MarginMs * _inRate / 1000;

    /// <summary>
    /// Maximum over the current window and the previous one, so a large block is remembered for
    /// between 200 and 400 calls.
    /// </summary>
    private struct WindowMax
    {
        const int Window = 200;
        int _current, _previous, _count;

        public readonly int Value => Math.Max(_current, _previous);

        public void Add(int value)
        {
            _current = Math.Max(_current, value);
            if (++_count < Window) return;
            _previous = _current;
            _current = 0;
            _count = 0;
        }
    }
}
