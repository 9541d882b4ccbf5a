// Stand-in for SoundTouch.Net's SoundTouch.SoundTouchProcessor (NuGet package SoundTouch.Net, not
// served here), with the members PitchShiftProvider calls. A small working processor: tempo by
// WSOLA (overlapping segments joined where they match best), pitch by resampling the stretched
// sound, so each changes without the other.
namespace SoundTouch;

public sealed class SoundTouchProcessor
{
    private const double SegmentMs = 40, OverlapMs = 8, SeekMs = 15;

    private readonly Fifo _in = new(), _mid = new(), _out = new();
    private int _rate = 44100, _channels = 2;
    private float[] _tail = [], _join = [];
    private bool _haveTail;
    private double _skip;          // fractional input frames still to skip
    private double _resample;      // position of the resampler between two stretched frames
    private long _framesIn, _framesOut;
    private bool _flushed;

    public int SampleRate { set { _rate = value; Clear(); } }
    public int Channels { set { _channels = value; Clear(); } }

    /// <summary>Pitch change in semitones; the tempo stays.</summary>
    public double PitchSemiTones { get; set; }

    /// <summary>Speed ratio (1 = unchanged); the pitch stays.</summary>
    public double Tempo { get; set; } = 1.0;

    private double PitchRatio => Math.Pow(2, PitchSemiTones / 12);

    public void Clear()
    {
        _in.Clear(); _mid.Clear(); _out.Clear();
        _haveTail = false;
        _skip = _resample = 0;
        _framesIn = _framesOut = 0;
        _flushed = false;
    }

    public void PutSamples(in ReadOnlySpan<float> samples, int numFrames)
    {
        _in.Append(samples[..(numFrames * _channels)]);
        _framesIn += numFrames;
        Process();
    }

    /// <summary>Pushes the buffered end through: what is left of the input, and no more than its length at this tempo.</summary>
    public void Flush()
    {
        Process();
        int pad = 2 * (Frames(SegmentMs) + Frames(SeekMs)) + 2;
        _in.Append(new float[pad * _channels]);
        _flushed = true;
        Process();
    }

    public int ReceiveSamples(in Span<float> output, int maxFrames)
    {
        int frames = Math.Min(maxFrames, _out.Count / _channels);
        // After a flush the padding must not come out as extra silence.
        if (_flushed) frames = (int)Math.Clamp((long)Math.Round(_framesIn / Tempo) - _framesOut, 0, frames);
        _out.Data.AsSpan(0, frames * _channels).CopyTo(output);
        _out.Consume(frames * _channels);
        _framesOut += frames;
        return frames;
    }

    private int Frames(double ms) => Math.Max(1, (int)(ms * _rate / 1000));

    private void Process()
    {
        Stretch(Tempo / PitchRatio);
        Transpose(PitchRatio);
    }

    /// <summary>Input to _mid, <paramref name="stretch"/> input frames for each frame out.</summary>
    private void Stretch(double stretch)
    {
        int ch = _channels;
        if (stretch == 1 && !_haveTail)
        {
            _mid.Append(_in.Data.AsSpan(0, _in.Count));
            _in.Consume(_in.Count);
            return;
        }
        int segment = Frames(SegmentMs), overlap = Frames(OverlapMs), seek = Frames(SeekMs);
        while (true)
        {
            int skip = (int)_skip;
            if (_in.Count / ch < skip + seek + segment) return;
            _in.Consume(skip * ch);
            _skip -= skip;
            var input = _in.Data.AsSpan(0, _in.Count);
            int best = 0;
            if (_haveTail)
            {
                best = BestOffset(input, seek, overlap);
                // The join: the previous segment's end fades out while this one fades in.
                if (_join.Length != overlap * ch) _join = new float[overlap * ch];
                for (int f = 0; f < overlap; f++)
                {
                    float w = (float)f / overlap;
                    for (int c = 0; c < ch; c++)
                        _join[f * ch + c] = _tail[f * ch + c] * (1 - w) + input[(best + f) * ch + c] * w;
                }
                _mid.Append(_join);
            }
            else
            {
                _mid.Append(input[..(overlap * ch)]);
                _tail = new float[overlap * ch];
            }
            _mid.Append(input.Slice((best + overlap) * ch, (segment - 2 * overlap) * ch));
            input.Slice((best + segment - overlap) * ch, overlap * ch).CopyTo(_tail);
            _haveTail = true;
            // Each round gives segment - overlap frames and moves the nominal input position on by
            // that many times the stretch, wherever the join was found.
            _skip += (segment - overlap) * stretch;
        }
    }

    /// <summary>The offset within the seek window whose start best continues the kept tail.</summary>
    private int BestOffset(ReadOnlySpan<float> input, int seek, int overlap)
    {
        int ch = _channels, best = 0;
        double bestScore = double.MinValue;
        for (int o = 0; o < seek; o++)
        {
            double corr = 0, energy = 1e-9;
            for (int i = 0; i < overlap * ch; i++)
            {
                float v = input[o * ch + i];
                corr += v * _tail[i];
                energy += v * v;
            }
            double score = corr / Math.Sqrt(energy);
            if (score > bestScore) { bestScore = score; best = o; }
        }
        return best;
    }

    /// <summary>_mid to _out, reading <paramref name="ratio"/> frames for each frame out.</summary>
    private void Transpose(double ratio)
    {
        int ch = _channels;
        if (ratio == 1 && _resample == 0)
        {
            _out.Append(_mid.Data.AsSpan(0, _mid.Count));
            _mid.Consume(_mid.Count);
            return;
        }
        var mid = _mid.Data;
        int available = _mid.Count / ch;
        var frame = new float[ch];
        while (_resample + 1 < available)
        {
            int i = (int)_resample;
            float w = (float)(_resample - i);
            for (int c = 0; c < ch; c++)
                frame[c] = mid[i * ch + c] * (1 - w) + mid[(i + 1) * ch + c] * w;
            _out.Append(frame);
            _resample += ratio;
        }
        int used = Math.Min((int)_resample, available);
        _mid.Consume(used * ch);
        _resample -= used;
    }

    /// <summary>A growing float queue.</summary>
    private sealed class Fifo
    {
        public float[] Data = new float[8192];
        public int Count;

        public void Append(ReadOnlySpan<float> values)
        {
            if (Count + values.Length > Data.Length)
                Array.Resize(ref Data, Math.Max(Data.Length * 2, Count + values.Length));
            values.CopyTo(Data.AsSpan(Count));
            Count += values.Length;
        }

        public void Consume(int n)
        {
            n = Math.Min(n, Count);
            Array.Copy(Data, n, Data, 0, Count - n);
            Count -= n;
        }

        public void Clear() => Count = 0;
    }
}
