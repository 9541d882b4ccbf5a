namespace ZALNEVIK.Core.Presentations;

/// <summary>Riquadro del testo, in frazioni dello schermo [0..1].</summary>
public readonly record struct Band(double Top, double Height)
{
    public double Bottom => Top + Height;
}

public static class PresentationLayout
{
    /// <summary>Altezza della fascia di un testo, in frazione di schermo.</summary>
    public const double TextBandHeight = 0.18;
    /// <summary>Limiti dello zoom di una foto.</summary>
    public const double MinZoom = 0.2;
    public const double MaxZoom = 6;
    /// <summary>Scala dei movimenti di pan e zoom.</summary>
    public const double MotionScale = 1.2;

    /// <summary>Riquadro delle strofe per l'area scelta. A pieno schermo senza testo è tutto lo schermo.</summary>
    public static Band LyricsBox(LyricsArea area, int lines, bool scrolling, bool hasText = false, TextPlace place = TextPlace.Top)
    {
        if (area == LyricsArea.Full)
        {
            if (!hasText)
                return new Band(0, 1);
            // With a text at the top the lyrics start below its 0.18 band; otherwise they stop
            // 0.18 above the bottom.
            return PlaceFor(area, place) switch
            {
                TextPlace.Top => new Band(TextBandHeight, 1 - TextBandHeight),
                _ => new Band(0, 1 - TextBandHeight)
            };
        }

        // Fixed lines give 0.12 + 0.07 per line: 2 lines is 0.26 of the screen, 4 lines 0.40;
        // scrolling always takes 0.45.
        double height = scrolling ? 0.45 : 0.12 + 0.07 * Math.Clamp(lines, 1, 4);
        return area switch
        {
            LyricsArea.Top => new Band(0, height),
            _ => new Band(1 - height, height)
        };
    }

    /// <summary>Riquadro di un testo nel posto scelto, ricondotto a uno che l'area ammette.</summary>
    public static Band TextBox(LyricsArea area, int lines, bool scrolling, TextPlace place)
    {
        // The place is normalized first so that Center never reaches the full-screen branch.
        place = PlaceFor(area, place);
        if (area == LyricsArea.Full)
            return place == TextPlace.Top ? new Band(0, TextBandHeight) : new Band(1 - TextBandHeight, TextBandHeight);

        var lyrics = LyricsBox(area, lines, scrolling);
        // Center fills the gap between the lyrics and the opposite text band: with Top area and 2
        // lines it spans 0.26 to 0.82, height 0.56.
        return place switch
        {
            TextPlace.Center => area == LyricsArea.Top
                ? new Band(lyrics.Bottom, 1 - lyrics.Bottom - TextBandHeight)
                : new Band(TextBandHeight, lyrics.Top - TextBandHeight),
            TextPlace.Bottom => new Band(1 - TextBandHeight, TextBandHeight),
            _ => new Band(0, TextBandHeight)
        };
    }

    /// <summary>Posti ammessi per un'area: a pieno schermo il centro non c'è.</summary>
    public static IReadOnlyList<TextPlace> Places(LyricsArea area) => area switch
    {
        LyricsArea.Top => [TextPlace.Center, TextPlace.Bottom],
        LyricsArea.Full => [TextPlace.Top, TextPlace.Bottom],
        _ => [TextPlace.Top, TextPlace.Center]
    };

    /// <summary>Il posto chiesto se <paramref name="area"/> ce l'ha, il primo che ce l'ha altrimenti.</summary>
    public static TextPlace PlaceFor(LyricsArea area, TextPlace place)
    {
        var offered = Places(area);
        // Falls back to the first offered place, which is why the order of each list matters.
        return offered.Contains(place) ? place : offered[0];
    }

    /// <summary>Rettangolo (x, y, larghezza, altezza, in pixel schermo) della foto adattata allo schermo, poi zoomata e
    /// spostata.</summary>
    public static (double X, double Y, double W, double H) PhotoRect(double imageW, double imageH, double screenW, double screenH, double zoom, double panX, double panY)
    {
        if (imageW <= 0 || imageH <= 0)
            return (0, 0, screenW, screenH);

        // Fit to contain, then scale: a 4000×3000 photo on 1920×1080 gives min(0.48, 0.36) = 0.36,
        // times zoom.
        double fit = Math.Min(screenW / imageW, screenH / imageH) * zoom;
        double w = imageW * fit;
        double h = imageH * fit;
        // Pan is a fraction of the screen measured from its centre, so panX 0.5 puts the photo's
        // centre on the right edge.
        double x = screenW * (0.5 + panX) - w / 2;
        double y = screenH * (0.5 + panY) - h / 2;
        return (x, y, w, h);
    }

    /// <summary>Zoom che copre lo schermo (cover), rispetto a quello che ci sta dentro (contain).</summary>
    public static double FillZoom(double imageW, double imageH, double screenW, double screenH)
    {
        // Degenerate image sizes give 1, meaning no extra zoom over the contain fit.
        if (imageW <= 0 || imageH <= 0)
            return 1;
        double a = screenW / imageW;
        double b = screenH / imageH;
        // Ratio of cover to contain scale: 4000×3000 on 1920×1080 gives 0.48 / 0.36 ≈ 1.33.
        return Math.Max(a, b) / Math.Min(a, b);
    }

    /// <summary>Scala e spostamento (dx, dy, in frazione di schermo) del movimento all'istante <paramref name="t"/>
    /// fra 0 e 1.</summary>
    public static (double Scale, double Dx, double Dy) Motion(SlideMotion motion, double t)
    {
        // With scale 1.2 the shift is 0.1, half the extra width, so a pan never shows past the
        // enlarged photo's edge.
        const double shift = (MotionScale - 1) / 2;
        var (from, to, fromX, toX, fromY, toY) = motion switch
        {
            SlideMotion.PanRight => (MotionScale, MotionScale, shift, -shift, 0.0, 0.0),
            SlideMotion.PanLeft => (MotionScale, MotionScale, -shift, shift, 0.0, 0.0),
            SlideMotion.PanDown => (MotionScale, MotionScale, 0.0, 0.0, shift, -shift),
            SlideMotion.PanUp => (MotionScale, MotionScale, 0.0, 0.0, -shift, shift),
            SlideMotion.ZoomIn => (1.0, MotionScale, 0.0, 0.0, 0.0, 0.0),
            SlideMotion.ZoomOut => (MotionScale, 1.0, 0.0, 0.0, 0.0, 0.0),
            SlideMotion.ZoomInRight => (1.0, MotionScale, 0.0, -shift, 0.0, 0.0),
            SlideMotion.ZoomInLeft => (1.0, MotionScale, 0.0, shift, 0.0, 0.0),
            SlideMotion.ZoomInDown => (1.0, MotionScale, 0.0, 0.0, 0.0, -shift),
            SlideMotion.ZoomInUp => (1.0, MotionScale, 0.0, 0.0, 0.0, shift),
            SlideMotion.ZoomOutRight => (MotionScale, 1.0, -shift, 0.0, 0.0, 0.0),
            SlideMotion.ZoomOutLeft => (MotionScale, 1.0, shift, 0.0, 0.0, 0.0),
            _ => (1.0, 1.0, 0.0, 0.0, 0.0, 0.0)
        };
        // Non-finite t counts as the start of the motion; otherwise it is clamped so the values
        // never overshoot the end points.
        t = double.IsFinite(t) ? Math.Clamp(t, 0, 1) : 0;
        return (from + (to - from) * t, fromX + (toX - fromX) * t, fromY + (toY - fromY) * t);
    }

    /// <summary>Corpo del messaggio in pixel per un'altezza di schermo.</summary>
    public static double MessageFontSize(int size, double screenH) => Math.Clamp(size, 1, 20) * screenH / 60;
}
