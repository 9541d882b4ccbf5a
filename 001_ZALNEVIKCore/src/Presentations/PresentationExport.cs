using ZALNEVIK.Core.Recording;

namespace ZALNEVIK.Core.Presentations;

/// <summary>
/// Conti per la resa della presentazione: campioni audio, durata stimata, percentuale.
/// </summary>
public static class PresentationExport
{
    /// <summary>Frequenza di campionamento dell'audio reso.</summary>
    public const int SampleRate = 48000;

    /// <summary>Campioni audio che precedono il fotogramma <paramref name="videoFrame"/>, a 30 fotogrammi al secondo.</summary>
    public static long AudioFramesBefore(int videoFrame) => videoFrame * (long)SampleRate / VideoFrames.Fps;

    /// <summary>Durata stimata della resa in millisecondi, conto alla rovescia compreso.</summary>
    public static long EstimateMs(long slidesMs, long musicMs, long stopAfterMs, bool countdown, int countdownSeconds = 5)
        => PresentationTiming.EndMs(slidesMs, musicMs, stopAfterMs) + (countdown ? countdownSeconds * 1000L : 0);

    /// <summary>0–99: il 100 % non si mostra prima della fine.</summary>
    public static int Percent(long doneMs, long estimateMs) => estimateMs <= 0 ? 0 : (int)Math.Clamp(doneMs * 100 / estimateMs, 0, 99);
}
