namespace ZALNEVIK.Audio;

/// <summary>Una pista video letta frame per frame.</summary>
internal interface IVideoSource : IDisposable
{
    int Width { get; }
    int Height { get; }
    long DurationMs { get; }
    /// <summary>
    /// Positions in ms, the same unit as DurationMs.
    /// </summary>
    void Seek(long ms);
    /// <summary>Il frame successivo: l'istante in cui compare e fino a quando resta. False a fine pista.</summary>
    bool Next(out long ms, out long endMs);
    /// <summary>
    /// Copies the frame last returned by Next.
    /// </summary>
    void CopyTo(byte[] pixels);
}
