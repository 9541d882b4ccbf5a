namespace ZALNEVIK.App.Services;

/// <summary>The program's one gate for video probes: only one video is opened for a thumbnail at a time.</summary>
public static class VideoPreviewGate
{
    public static SemaphoreSlim App { get; } = new(1, 1);
}
