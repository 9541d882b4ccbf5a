/*
 * Reads an audible position once per WPF rendered frame and raises Tick with it. In manual mode
 * the rendering hook is skipped, so the owner must call Update itself.
 */
using System.Windows.Media;

namespace ZALNEVIK.App.Services;

public sealed class FrameClock
{
    private readonly Func<long> _read;
    private TimeSpan _lastRenderingTime = TimeSpan.MinValue;

    public FrameClock(Func<long> readAudibleMs, bool manual = false)
    {
        _read = readAudibleMs;
        if (!manual) CompositionTarget.Rendering += OnRendering;
    }

    public long PositionMs { get; private set; }

    public event Action<long>? Tick;

    private void OnRendering(object? sender, EventArgs e)
    {
        if (e is RenderingEventArgs r)
        {
            // Rendering can fire more than once for the same frame, so a repeated RenderingTime is
            // ignored.
            if (r.RenderingTime == _lastRenderingTime) return;
            _lastRenderingTime = r.RenderingTime;
        }
        Update();
    }

    public void Update()
    {
        PositionMs = _read();
        Tick?.Invoke(PositionMs);
    }
}
