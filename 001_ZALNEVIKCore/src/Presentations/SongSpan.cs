namespace ZALNEVIK.Core.Presentations;

/// <summary>
/// One song's share of the music track: the whole file's length, the part of it playing, and the tempo
/// it plays at — together what <see cref="PresentationTiming.MusicMs"/> adds up.
/// </summary>
/// <param name="DurationMs">The whole file.</param>
/// <param name="SoundStartMs">Where the slice starts; <see langword="null"/> or a non-positive value — the start.</param>
/// <param name="SoundEndMs">Where it ends; <see langword="null"/>, non-positive, or past the file's end — the file's end.</param>
/// <param name="Tempo">Non-positive or 1 — as recorded.</param>
public readonly record struct SongSpan(
    long DurationMs,
    long? SoundStartMs,
    long? SoundEndMs,
    double Tempo = 1)
{
    /// <summary>Where the slice ends — never past the file's end.</summary>
    private long EndMs => SoundEndMs is > 0 and var e ? Math.Min(e, DurationMs) : DurationMs;

    /// <summary>Where the slice starts, between the file's start and the slice's end.</summary>
    public long StartMs => Math.Clamp(SoundStartMs ?? 0, 0, EndMs);

    /// <summary>The tempo — a non-positive value plays it as recorded.</summary>
    public double Speed => Tempo > 0 ? Tempo : 1;

    /// <summary>The part at that speed.</summary>
    public long PlayMs => (long) Math.Round((EndMs - StartMs) / Speed);
}
