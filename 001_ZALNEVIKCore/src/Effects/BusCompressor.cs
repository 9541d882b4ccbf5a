using System;
using System.Threading;

namespace ZALNEVIK.Core.Effects;

/// <summary>
/// A feed-forward compressor on the whole music bus: one gain-reduction is taken
/// from the loudest of the channels and applied to all of them, so the stereo
/// image does not wander while it breathes. The detector is a smoothed mean
/// square of the loudest channel, followed by an attack and a release, with a
/// soft knee around the threshold. Like the EQ it is a render-thread resource:
/// its state is touched only from the render thread; only the read-back meter
/// is shared.
/// </summary>
public sealed class BusCompressor
{
    private const double DetectorSmoothingMs = 10;

    private readonly int _rate;

    /// <summary>
    /// One-pole coefficient for the mean-square detector, fixed by the sample rate when the
    /// compressor is built.
    /// </summary>
    private readonly float _detectorCoef; // level detector smoothing

    private float _attack;
    private float _release;
    private double _threshold;
    private double _slope;
    private double _knee;
    private float _makeup = 1;
    private float _meanSquare;
    private float _reduction; // smoothed reduction, in dB
    private float _meter; // the peak reduction of the last block, shared

    public BusCompressor(int rate)
    {
        _rate = rate;
        _detectorCoef = Dsp.Coefficient(DetectorSmoothingMs, _rate);
        // Defaults match MasterCompressorSettings until the first Set arrives.
        _threshold = -18; _knee = 6;
    }

    /// <summary>
    /// The peak reduction of the last block, in dB (0 = none).
    /// </summary>
    public float ReductionDb
    {
        get => Volatile.Read(in _meter);
        private set => Volatile.Write(ref _meter, value);
    }

    public void Set(MasterCompressorSettings s)
    {
        _attack = Dsp.Coefficient(s.AttackMs, _rate);
        _release = Dsp.Coefficient(s.ReleaseMs, _rate);
        _threshold = s.ThresholdDb;
        // A ratio below 1 is treated as 1, which gives a slope of 0 and no compression. A ratio of
        // 2.5 gives a slope of 0.6, so 10 dB over the threshold is reduced by 6 dB above the knee.
        _slope = 1 - 1 / Math.Max(1, s.Ratio);
        _knee = s.KneeDb;
        _makeup = Dsp.DbToGain(s.MakeupDb);
    }

    /// <summary>Drop the state: a ride in does not start from an old peak.</summary>
    public void Reset()
    {
        _meanSquare = 0;
        _reduction = 0;
        ReductionDb = 0;
    }

    /// <summary>The gain reduction for a detector level, in dB. 0 below the knee.</summary>
    public double Reduction(double levelDb) =>
        Dsp.CompressorReduction(levelDb, _threshold, _slope, _knee);

    /// <summary>
    /// Fill <paramref name="gains"/> with one gain per interleaved frame of the
    /// music block: the shared detector, attack/release smoothing and metering,
    /// no audio touched.
    /// </summary>
    public void ComputeGains(
        ReadOnlySpan<float> x, int channels, Span<float> gains)
    {
        // Channels must be at least 1. The frame count is limited by both the gains span and the
        // whole frames in x, so neither span is overrun.
        var frames = Math.Min(gains.Length, x.Length / channels);
        var maxReduction = 0f;
        for (var i = 0; i < frames; i++)
        {
            // The loudest channel drives the detector, so the stereo image
            // does not wander.
            var level = 0f;
            for (var c = 0; c < channels; c++)
            {
                var v = MathF.Abs(x[i * channels + c]);
                if (v > level) level = v;
            }
            // The smoothed square of the per-frame peak across channels. A larger _detectorCoef means a
            // slower detector.
            _meanSquare = _detectorCoef * _meanSquare + (1f - _detectorCoef) * level * level;
            // Floor at −120 dB so that silence never reaches the log of zero.
            var db = _meanSquare < 1e-12f ? -120d : 10d * Math.Log10(_meanSquare);
            // Only the smoothing state and the meter are floats; the dB
            // mathematics is in doubles.
            var reduction = (float)Reduction(db);
            // A rising reduction uses the attack coefficient and a falling one uses the release.
            var a = reduction > _reduction ? _attack : _release;
            _reduction = a * _reduction + (1 - a) * reduction;
            // Tiny residues snap to 0, so the makeup-only branch is taken and the meter reads
            // exactly 0.
            if (_reduction < 1e-4f) _reduction = 0;
            if (_reduction > maxReduction) maxReduction = _reduction;
            gains[i] = _reduction == 0 ? _makeup : _makeup * Dsp.DbToGain(-_reduction);
        }

        // The shared meter is written once per block, not per frame.
        ReductionDb = maxReduction;
    }

    /// <summary>
    /// Apply gains computed by <see cref="ComputeGains"/> to the interleaved block in place.
    /// </summary>
    public static void ApplyGains(
        Span<float> x, int channels, ReadOnlySpan<float> gains)
    {
        var frames = Math.Min(gains.Length, x.Length / channels);
        for (var i = 0; i < frames; i++)
        {
            var gain = gains[i];
            // Unity gain, for example no reduction and 0 dB makeup, leaves the frame untouched.
            if (gain != 1)
                for (var c = 0; c < channels; c++) x[i * channels + c] *= gain;
        }
    }
}
