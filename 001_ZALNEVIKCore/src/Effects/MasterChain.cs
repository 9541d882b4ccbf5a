using System;
using System.Threading;

namespace ZALNEVIK.Core.Effects;

/// <summary>
/// The output chain the render thread owns: the graphic EQ and the bus
/// compressor, applied to the music bus. Settings are pushed from any thread
/// (<see cref="Apply"/>) and picked up at a block boundary, so the filters and
/// the detector's state are never touched concurrently.
/// </summary>
public sealed class MasterChain
{
    public int Channels { get; }

    /// <summary>
    /// The player writes this from the UI thread; the render thread reads it
    /// once per block. Volatile makes sure the change is also seen.
    /// </summary>
    public bool Bypass { get => _bypass; set => _bypass = value; }
    private volatile bool _bypass;

    private readonly GraphicEq _eq;
    private readonly BusCompressor _compressor;

    public MasterChain(int sampleRate, int channels)
    {
        // Clamped once here, and passed to both the EQ and the compressor, so every stage agrees
        // on the frame layout.
        Channels = Math.Max(1, channels);
        _eq = new GraphicEq(sampleRate, Channels);
        _compressor = new BusCompressor(sampleRate);
    }

    /// <summary>Publish a snapshot; the render thread adopts it at the next block.</summary>
    public void Apply(MasterFxSettings settings) =>
        Volatile.Write(ref _pending, settings);
    /// <summary>
    /// Null means nothing new. Apply overwrites an unread snapshot, so only the latest one is
    /// adopted.
    /// </summary>
    private MasterFxSettings? _pending;

    private bool _eqOn;
    private bool _compressorOn;

    /// <summary>
    /// The peak gain reduction of the last block, in dB.
    /// </summary>
    public float ReductionDb => _compressor.ReductionDb;

    /// <summary>Whether the output EQ is applied to the music now.</summary>
    public bool EqActive { get; private set; }

    /// <summary>Whether the output compressor is applied to the music now.</summary>
    public bool CompressorActive { get; private set; }

    /// <summary>
    /// At the start of each block, before anything is processed. Pending
    /// settings are taken here, once per block. The compressor's state is reset
    /// whenever it turns on or off, and the EQ's when it turns on.
    /// </summary>
    public void BeginBlock()
    {
        // Taking the snapshot and clearing the slot in one step means each snapshot is applied
        // exactly once, even if Apply races with this call.
        var pending = Interlocked.Exchange(ref _pending, null);
        if (pending != null)
        {
            // Both stages load their coefficients even when disabled, so turning one on later
            // needs no extra work.
            _eq.Set(pending.Eq);
            _compressor.Set(pending.Compressor);
            _eqOn = pending.Eq.IsActive;
            _compressorOn = pending.Compressor.On;
        }

        bool bypass = _bypass; // volatile read once per block
        bool eq = !bypass && _eqOn;
        bool compressor = !bypass && _compressorOn;

        // Like the compressor's gain state, the EQ's filter memory must not start from its last signal after a pause (or a file change).
        if (eq && !EqActive) _eq.Reset();

        // The compressor resets on both transitions. Turning it off zeroes the meter, and turning
        // it on starts from no reduction.
        if (compressor != CompressorActive) _compressor.Reset();
        EqActive = eq;
        CompressorActive = compressor;
    }

    /// <summary>
    /// The compression gain envelope of the block, without applying it.
    /// </summary>
    public void ComputeGains(ReadOnlySpan<float> music, Span<float> gains) =>
        _compressor.ComputeGains(music, Channels, gains);

    /// <summary>
    /// Apply gains computed by <see cref="ComputeGains"/> on the block.
    /// </summary>
    public void ApplyGains(Span<float> x, ReadOnlySpan<float> gains) =>
        BusCompressor.ApplyGains(x, Channels, gains);

    /// <summary>Filter the music bus in place with the graphic EQ (called while mixing).</summary>
    public void ProcessEq(Span<float> x) => _eq.Process(x);
}
