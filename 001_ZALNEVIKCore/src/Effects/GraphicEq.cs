using System;
using System.Linq;

namespace ZALNEVIK.Core.Effects;

/// <summary>
/// Master graphic EQ: one peaking biquad per band per channel. Bands that sit at
/// 0 dB are bypassed (the filter no longer runs), so an untouched slider costs
/// nothing. All state (coefficients, delays) is owned by the render thread.
/// </summary>
public sealed class GraphicEq
{
    /// <summary>
    /// A Q of 1.41 gives each peaking band roughly an octave of width, so neighbouring centres
    /// overlap a little and adjacent sliders blend.
    /// </summary>
    private const double BandQ = 1.41; // octave bands, slightly overlapping
    private readonly int _rate;
    private readonly int _channels;
    private readonly Biquad[][] _bands; // [band][channel]
    private readonly Biquad[] _lowCut; // one per channel
    private readonly Biquad[] _highCut; // one per channel
    private readonly bool[] _bandOn = new bool[MasterEqSettings.BandCount];
    private readonly int[] _active = new int[MasterEqSettings.BandCount];
    private int _activeCount;
    private bool _lowCutOn;
    private bool _highCutOn;

    // Master volume: it ramps across each block towards its target, so a change
    // does not click.
    private float _level = 1f;
    private float _levelTarget = 1f;

    public GraphicEq(int rate, int channels)
    {
        _rate = rate;
        // At least one channel, so the modulo and the frame stride in Process never divide by
        // zero.
        _channels = Math.Max(1, channels);
        _bands = Enumerable.Range(0, MasterEqSettings.BandCount)
            .Select(_ => NewFilters()).ToArray();
        _lowCut = NewFilters();
        _highCut = NewFilters();
    }

    private Biquad[] NewFilters() => Enumerable.Range(0, _channels).Select(_ => new Biquad()).ToArray();

    /// <summary>
    /// Load a snapshot. Bands turning on get a clean state; coefficients are
    /// computed here, off the sample path.
    /// </summary>
    public void Set(MasterEqSettings s)
    {
        // The active list is rebuilt from scratch on every Set. It holds the on bands in ascending
        // order, and Process runs them in that order.
        _activeCount = 0;
        for (var b = 0; b < MasterEqSettings.BandCount; b++)
        {
            // A Bands array shorter than BandCount leaves the missing bands flat rather than
            // throwing.
            var db = b < s.Bands.Length ? s.Bands[b] : 0;
            var on = db != 0;
            if (on)
            {
                foreach (var f in _bands[b])
                {
                    // Only a band that was off gets a clean state. A band that is already running
                    // keeps its delays while its coefficients change, so moving a slider does not
                    // click.
                    if (!_bandOn[b]) f.Reset();
                    f.Peak(_rate, MasterEqSettings.Frequencies[b], BandQ, db);
                }
                // Only bands that are not at exactly 0 dB are listed, so a flat slider costs
                // nothing in Process.
                _active[_activeCount++] = b;
            }
            _bandOn[b] = on;
        }

        // A low-cut at or below LowCutOff means off. Normalize clamps to that floor, so the
        // default of 20 Hz disables the filter.
        var lowOn = s.LowCutHz > MasterEqSettings.LowCutOff;
        if (lowOn)
            foreach (var f in _lowCut)
            {
                if (!_lowCutOn) f.Reset();
                f.HighPass(_rate, s.LowCutHz, 0.7071);
            }
        _lowCutOn = lowOn;

        // Mirror of the low-cut: at or above HighCutOff means off.
        var highOn = s.HighCutHz < MasterEqSettings.HighCutOff;
        if (highOn)
            foreach (var f in _highCut)
            {
                if (!_highCutOn) f.Reset();
                f.LowPass(_rate, s.HighCutHz, 0.7071);
            }
        _highCutOn = highOn;

        // The volume target, not the level: it then glides here (Process).
        _levelTarget = Dsp.DbToGain(s.LevelDb);
    }

    public void Reset()
    {
        foreach (var bank in _bands)
            foreach (var f in bank) f.Reset();
        foreach (var f in _lowCut) f.Reset();
        foreach (var f in _highCut) f.Reset();
        // Skip the glide after a silence (for example the chain just woke up):
        // the EQ starts at the target volume.
        _level = _levelTarget;
    }

    /// <summary>Filter the interleaved music bus in place. Called by the render thread.</summary>
    public void Process(Span<float> x)
    {
        // Only whole frames are processed. With 1001 samples and 2 channels, the last sample is
        // left untouched.
        var frames = x.Length - x.Length % _channels;
        for (var c = 0; c < _channels; c++)
        {
            var lowCut = _lowCut[c];
            var highCut = _highCut[c];
            for (var i = c; i < frames; i += _channels)
            {
                var v = x[i];
                if (_lowCutOn) v = lowCut.Process(v);
                for (var k = 0; k < _activeCount; k++)
                    v = _bands[_active[k]][c].Process(v);
                if (_highCutOn) v = highCut.Process(v);
                x[i] = v;
            }
        }

        // Master volume glides across the block (Lerp): a step at a block
        // boundary would click.
        var from = _level;
        var to = _levelTarget;
        // The next block glides from this target, so each change ramps over exactly one block.
        _level = to;
        // Unity gain at both ends skips the multiply pass entirely.
        if (from == 1f && to == 1f) return;
        var n = frames / _channels;
        for (var i = 0; i < n; i++)
        {
            // The ramp ends exactly on the target at the last frame. For example, from 1 to 0.5
            // over 4 frames the gains are 0.875, 0.75, 0.625, 0.5. With zero frames the loop never
            // runs, so nothing divides by zero.
            var gain = from + (to - from) * (i + 1) / n;
            for (var c = 0; c < _channels; c++) x[i * _channels + c] *= gain;
        }
    }
}
