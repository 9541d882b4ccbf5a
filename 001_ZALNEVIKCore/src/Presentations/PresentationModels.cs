/*
 * Models a presentation as global settings plus an ordered list of slides, together with their
 * JSON form. Each slide holds what it shows, its timing fields, photo placement and optional
 * overrides of the global settings. FromJson is the path for reading stored data: it fills in
 * missing parts, drops file slides with no path, normalises the settings and clamps every slide's
 * ranged values. LookKey compares two slides by appearance alone, and CopyFrom overwrites one
 * slide's values in place.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALNEVIK.Core.Presentations;

/// <summary>
/// Una sola diapositiva della presentazione.
/// </summary>
public sealed class Slide
{
    /// <summary>
    /// Every kind except Message counts as a file slide and needs a path.
    /// </summary>
    public SlideKind Kind { get; set; }
    /// <summary>Percorso del file, assente per un messaggio.</summary>
    public string? Path { get; set; }
    /// <summary>Millisecondi sullo schermo.</summary>
    public long DurationMs { get; set; }
    public bool ManualDuration { get; set; }
    public bool Locked { get; set; }
    public string? AnchorKey { get; set; }
    public double AnchorMs { get; set; }
    public long StartMs { get; set; }
    public long ShortenedFromMs { get; set; }
    public string? Text { get; set; }
    public TextPlace TextPlace { get; set; }
    public long TextMs { get; set; }
    public long VideoLengthMs { get; set; }
    public long VideoStartMs { get; set; }
    public long VideoEndMs { get; set; }
    public bool VideoAudio { get; set; }

    /// <summary>
    /// Video volume starts at 100, the same as the top of the default duck range.
    /// </summary>
    public int VideoVolume { get; set; } = 100;
    /// <summary>Spostamento della foto, in frazione di schermo, positivo verso destra/in basso.</summary>
    public double PanX { get; set; }
    public double PanY { get; set; }
    public SlideMotion Motion { get; set; } = SlideMotion.None;
    public string MessageColor { get; set; } = "#FFFFFF";
    public string MessageBackground { get; set; } = "#000000";
    public int MessageSize { get; set; } = 6;

    /// <summary>Se presenti, vincono sulle impostazioni globali.</summary>
    public LyricsArea? LyricsArea { get; set; }
    /// <summary>
    /// These nullable overrides stay null unless a slide sets them; For falls back to the global
    /// value for each null.
    /// </summary>
    public int? LyricsLines { get; set; }
    public bool? Scrolling { get; set; }
    public int? BoxOpacity { get; set; }
    public int? FadeMs { get; set; }
    public int? DuckPercent { get; set; }

    public bool IsFile => Kind != SlideKind.Message;
    /// <summary>Vale almeno una delle impostazioni proprie della slide.</summary>
    public bool IsCustomized => LyricsArea is not null || LyricsLines is not null || Scrolling is not null
        || BoxOpacity is not null || FadeMs is not null || DuckPercent is not null;
    /// <summary>
    /// A message shows its first text line trimmed, so "Ciao\nmondo" gives "Ciao".
    /// </summary>
    public string DisplayName => IsFile
        ? System.IO.Path.GetFileName(Path ?? "")
        : (Text ?? "").Split('\n')[0].Trim();
    /// <summary>
    /// FromJson clamps zoom between MinZoom and MaxZoom, so 10 becomes 6 and NaN becomes 1.
    /// </summary>
    public double Zoom { get; set; } = 1.0;

    /// <summary>Proprietà scrivibili di <see cref="Slide"/>, per <see cref="CopyFrom"/>.</summary>
    private static readonly PropertyInfo[] Writable = [.. typeof(Slide).GetProperties().Where(p => p.CanWrite)];

    /// <summary>
    /// A shallow copy is enough because every property is a value type or an immutable string.
    /// </summary>
    public Slide Clone() => (Slide)MemberwiseClone();

    /// <summary>Chiave dell'aspetto della slide con le impostazioni che le valgono: tempi, aggancio e accorciamento
    /// non contano.</summary>
    public string LookKey(PresentationSettings settings)
    {
        // The key is built on a copy, so zeroing the timing fields leaves this slide untouched.
        var normalized = Clone();
        normalized.DurationMs = 0;
        normalized.ManualDuration = false;
        normalized.Locked = false;
        normalized.AnchorKey = null;
        normalized.AnchorMs = 0;
        normalized.StartMs = 0;
        normalized.ShortenedFromMs = 0;
        normalized.VideoEndMs = 0;
        // For returns a fresh copy of the settings, so the resets below do not change the globals.
        var settingsKey = settings.For(this);
        settingsKey.PhotoMs = 0;
        settingsKey.MessageMs = 0;
        settingsKey.StopAfterMs = 0;
        // Countdown is forced to one value so that toggling it never changes the key.
        settingsKey.Countdown = true;
        settingsKey.MusicDelayMs = 0;
        // Two slides look the same exactly when these concatenated serialisations are equal.
        return JsonSerializer.Serialize(normalized) + JsonSerializer.Serialize(settingsKey);
    }

    /// <summary>Copia ogni proprietà scrivibile di <paramref name="other"/>, mantenendo l'identità di questa slide.</summary>
    public void CopyFrom(Slide other)
    {
        // Only settable properties are copied; computed ones follow from the copied values.
        foreach (var property in Writable)
            property.SetValue(this, property.GetValue(other));
    }
}

public sealed class PresentationData
{
    /// <summary>
    /// Web defaults give camel-case names and case-insensitive reading, and enums are stored as
    /// names.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        // Un campo a null non si scrive.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public PresentationSettings Settings { get; set; } = new();
    public List<Slide> Slides { get; set; } = [];

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static PresentationData FromJson(string json)
    {
        // A JSON "null" input yields empty data rather than null.
        var data = JsonSerializer.Deserialize<PresentationData>(json, Json) ?? new();
        // An explicit null in the file overrides the initialisers, so both lists are refilled
        // here.
        data.Settings ??= new();
        data.Slides ??= [];
        // Una slide di file senza percorso non si può mostrare.
        data.Slides.RemoveAll(s => s is null || (s.IsFile && string.IsNullOrWhiteSpace(s.Path)));
        // Settings are normalised after slides are filtered, using the same ranges as the
        // per-slide overrides below.
        data.Settings.Normalize();
        foreach (var slide in data.Slides)
        {
            slide.MessageSize = Math.Clamp(slide.MessageSize, 1, 20);
            slide.AnchorMs = double.IsFinite(slide.AnchorMs) ? Math.Max(0, slide.AnchorMs) : 0;
            slide.StartMs = Math.Max(0, slide.StartMs);
            slide.ShortenedFromMs = Math.Max(0, slide.ShortenedFromMs);
            slide.Zoom = double.IsFinite(slide.Zoom) ? Math.Clamp(slide.Zoom, PresentationLayout.MinZoom, PresentationLayout.MaxZoom) : 1;
            // A pan of 1.5 becomes 1, and non-finite values return to 0.
            slide.PanX = double.IsFinite(slide.PanX) ? Math.Clamp(slide.PanX, -1, 1) : 0;
            slide.PanY = double.IsFinite(slide.PanY) ? Math.Clamp(slide.PanY, -1, 1) : 0;
            // Overrides are clamped only when present, so an absent override still defers to the
            // global setting.
            if (slide.LyricsLines is { } lines) slide.LyricsLines = Math.Clamp(lines, 1, 4);
            if (slide.BoxOpacity is { } opacity) slide.BoxOpacity = Math.Clamp(opacity, 0, 100);
            if (slide.FadeMs is { } fade) slide.FadeMs = Math.Clamp(fade, 0, 5000);
            if (slide.DuckPercent is { } duck) slide.DuckPercent = Math.Clamp(duck, 0, 100);
        }
        return data;
    }

    /// <summary>Slide il cui file non si trova più.</summary>
    public List<Slide> MissingFiles() => Slides.Where(s => s.IsFile && !File.Exists(s.Path)).ToList();

}
