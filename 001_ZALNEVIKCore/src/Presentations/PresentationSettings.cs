namespace ZALNEVIK.Core.Presentations;

/// <summary>Impostazioni globali di una presentazione; una slide può sovrascriverne alcune.</summary>
public sealed class PresentationSettings
{
    /// <summary>Tetto di <see cref="MusicDelayMs"/>.</summary>
    public const long MaxMusicDelayMs = 60000;

    public LyricsArea LyricsArea { get; set; }
    public int LyricsLines { get; set; } = 2;
    public bool Scrolling { get; set; }
    /// <summary>0–100, opacità del riquadro del testo.</summary>
    public int BoxOpacity { get; set; } = 60;
    /// <summary>Tempo della dissolvenza fra una diapositiva e la successiva.</summary>
    public int FadeMs { get; set; } = 1000;
    public long PhotoMs { get; set; } = 6_000;
    public long MessageMs { get; set; } = 5_000;
    /// <summary>0–100: di quanto si abbassa la musica.</summary>
    public int DuckPercent { get; set; } = 30;
    /// <summary>Dimensioni dello schermo di destinazione; fuori misura tornano a 1920×1080.</summary>
    public int ScreenWidth { get; set; } = 1920;
    public int ScreenHeight { get; set; } = 1080;
    /// <summary>Conto alla rovescia prima di cominciare.</summary>
    public bool Countdown { get; set; } = true;

    /// <summary>Le impostazioni che <paramref name="s"/> apporta davvero, sopra queste globali.</summary>
    public PresentationSettings For(Slide s)
    {
        // Starts from a copy so the global settings are never changed; only these six fields can
        // be overridden per slide.
        var result = Clone();
        result.LyricsArea = s.LyricsArea ?? LyricsArea;
        result.LyricsLines = s.LyricsLines ?? LyricsLines;
        result.Scrolling = s.Scrolling ?? Scrolling;
        result.BoxOpacity = s.BoxOpacity ?? BoxOpacity;
        result.FadeMs = s.FadeMs ?? FadeMs;
        result.DuckPercent = s.DuckPercent ?? DuckPercent;
        return result;
    }

    public PresentationSettings Clone() => (PresentationSettings)MemberwiseClone();

    /// <summary>Riporta entro i limiti i valori letti da un file.</summary>
    public void Normalize()
    {
        // Both sizes are reset together, so a bad height also discards a valid width and the
        // aspect stays 16:9.
        if (ScreenWidth < 320 || ScreenHeight < 240)
        {
            ScreenWidth = 1920;
            ScreenHeight = 1080;
        }
        LyricsLines = Math.Clamp(LyricsLines, 1, 4);
        BoxOpacity = Math.Clamp(BoxOpacity, 0, 100);
        FadeMs = Math.Clamp(FadeMs, 0, 5000);
        PhotoMs = Math.Clamp(PhotoMs, 1000, 3_600_000);
        MessageMs = Math.Clamp(MessageMs, 1000, 3_600_000);
        DuckPercent = Math.Clamp(DuckPercent, 0, 100);
        // Upper bound is 3,599,000 ms, one second short of an hour, while photo and message times
        // may reach a full hour.
        StopAfterMs = Math.Clamp(StopAfterMs, 0, PresentationTiming.MaxStopAfterMs);
        MusicDelayMs = Math.Clamp(MusicDelayMs, 0, MaxMusicDelayMs);
    }

    public long StopAfterMs { get; set; }
    public long MusicDelayMs { get; set; }
}
