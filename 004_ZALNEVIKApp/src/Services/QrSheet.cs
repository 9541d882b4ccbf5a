using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.Pdf;
using ZALNEVIK.Remote;

namespace ZALNEVIK.App.Services;

/// <summary>
/// Il foglietto da stampare: il QR su una pagina A4 in PDF, oppure i due passi del WiFi in PNG.
/// Lo disegniamo con WPF: i moduli del QR sono rettangoli vettoriali e i testi vanno a capo da soli.
/// </summary>
public static class QrSheet
{
    /// <summary>Cosa serve per collegarsi alla rete: il testo da mettere nel QR e quello da leggere sul foglietto.</summary>
    public sealed record Wifi(string QrText, string Text);

    // Un’immagine di carta:

    private const int Dpi = 200;
    /// <summary>
    /// At 200 dpi an A4 page is 1654 by 2339 pixels (210 mm and 297 mm), with a margin of 157
    /// pixels (20 mm).
    /// </summary>
    private static readonly int Width = Px(210);
    private static readonly int Height = Px(297);
    private static readonly int Margin = Px(20);

    // Col WiFi due passi: collegati, poi apri. Due colonne della stessa larghezza, con uno spazio in mezzo.

    /// <summary>Larghezza di una colonna dei passi, in millimetri sul foglio A4; nella PNG si moltiplica per <see cref="PngScale"/>.</summary>
    private const double StepColumn = 80;

    /// <summary>
    /// The gap and the badge diameter are in millimetres on the sheet, like StepColumn; DrawSteps
    /// multiplies them by its scale.
    /// </summary>
    private const double StepGap = 10;
    private const double StepBadge = 14;
    /// <summary>
    /// In the PNG one millimetre is 7.5 pixels, so a column is 600 pixels wide and the whole image
    /// is 2 * 600 + 75 + 2 * 75 = 1425 pixels wide.
    /// </summary>
    private const double PngScale = 7.5;


    /// <summary>Salva il foglietto come PDF A4 di una pagina.</summary>
    public static void SavePdf(string path, string url, Wifi? wifi, string name)
    {
        byte[] page = Render(url, wifi, name);
        using var file = File.Create(path);
        // The bitmap keeps its pixel size, and the PDF page is given A4 in points (595.28 by
        // 841.89), so the image fills the page at 200 dpi.
        PdfImagePage.Write(file, page, Width, Height, PdfImagePage.A4WidthPt, PdfImagePage.A4HeightPt); // A4
    }


    public static void SavePng(string path, string url, Wifi wifi)
    {
        // The steps are drawn first, because the image height depends on where the text under the
        // codes ends; the white background is drawn afterwards and rendered underneath.
        var visual = new DrawingVisual();
        double bottom;
        using (var dc = visual.RenderOpen())
            bottom = DrawSteps(dc, PngScale, 75, 75, url, wifi);
        // Two columns and the gap, plus a 75 pixel border on each side, which matches the left and
        // top passed to DrawSteps.
        int width = (int)Math.Ceiling((2 * StepColumn + StepGap) * PngScale + 2 * 75);
        int height = (int)Math.Ceiling(bottom + 75);
        var background = new DrawingVisual();
        using (var dc = background.RenderOpen())
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
        // At 96 dpi one device-independent unit is one pixel, so the drawing coordinates are also
        // bitmap pixels.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(background);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } };
        using var file = File.Create(path);
        encoder.Save(file);
    }


    /// <summary>
    /// Millimetres to pixels at Dpi, rounded: 210 mm / 25.4 * 200 = 1653.5, which becomes 1654.
    /// </summary>
    private static int Px(double mm) => (int)Math.Round(mm / 25.4 * Dpi);


    private static byte[] Render(string url, Wifi? wifi, string name)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, Width, Height));

            // il titolo:
            var title = Text(wifi is null ? L.T("Inquadra il codice e prenota la tua canzone") : L.T("Prenota la tua canzone dal telefono"),
                             30, FontWeights.Bold, Brushes.Black);
            double y = Px(30);
            dc.DrawText(title, new Point(Margin, y));
            y += title.Height;

            if (wifi is not null)
            {
                // WiFi: i due passi sotto il titolo, in millimetri del foglio.
                DrawSteps(dc, Dpi / 25.4, Margin, y + Px(StepGap), url, wifi);
            }
            else
            {
                // Senza WiFi: un solo codice grande, con l’indirizzo sotto.
                bool[][] modules = LanInfo.QrModules(url);
                int count = modules.Length;
                // Integer division keeps every module a whole number of pixels; the code therefore
                // comes out at most 140 mm wide, and a few pixels narrower when count does not
                // divide the width evenly.
                int cell = Px(140) / count; // cella grande, ma dentro il foglio di A4
                // Centred horizontally on the page using the real width of the code, cell * count,
                // and not the 140 mm.
                int left = (Width - cell * count) / 2;
                int top = (int)y;
                DrawQr(dc, modules, left, top, cell);
                y = top + cell * count;

                var addr = Text(url, 18, FontWeights.SemiBold, Brushes.Black);
                dc.DrawText(addr, new Point(Margin, y));
            }
            // in fondo, in grigio, il nome:
            var host = Text(name, 12, FontWeights.Normal, new SolidColorBrush(Color.FromRgb(119, 119, 119)));
            dc.DrawText(host, new Point(Margin, Height - Px(20) - host.Height));
        }

        var bitmap = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // in scala di grigi: un byte per pixel nel PDF.
        var gray = new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0);
        var pixels = new byte[Width * Height];
        gray.CopyPixels(pixels, Width, 0);
        return pixels;
    }


    /// <summary>
    /// Disegna i due passi (collegarsi al WiFi, aprire la pagina): <paramref name="scale"/> i pixel per millimetro,
    /// a partire da <paramref name="left"/> e <paramref name="top"/>.
    /// Restituisce dove finisce la riga dei testi.
    /// </summary>
    private static double DrawSteps(DrawingContext dc, double scale, double left, double top, string url, Wifi wifi)
    {
        // All the measurements inside are in millimetres multiplied by scale, so the same layout
        // serves both the A4 page (Dpi / 25.4 pixels per mm) and the PNG (PngScale).
        double column = StepColumn * scale;
        (string Heading, string QrText, string Text, double Size)[] steps =
        [
            (L.T("Collegati al WiFi"), wifi.QrText, wifi.Text, 6.0),
            (L.T("Apri la pagina e prenota la tua canzone"), url, url, 5.0),
        ];
        var names = steps.Select(s => Text(s.Heading, 6.5 * scale, FontWeights.Bold, Brushes.Black, column)).ToArray();
        var texts = steps.Select(s => Text(s.Text, s.Size * scale, FontWeights.SemiBold, Brushes.Black, column)).ToArray();

        // The codes start at the same height in both columns, below the tallest heading, so a
        // heading that wraps onto more lines does not misalign them.
        double codeTop = top + (StepBadge + 3) * scale + names.Max(t => t.Height), lastBottom = codeTop;
        for (int i = 0; i < steps.Length; i++)
        {
            double x = left + i * (column + StepGap * scale);
            double badge = StepBadge / 2 * scale;
            var center = new Point(x + column / 2, top + badge);
            dc.DrawEllipse(Brushes.Black, null, center, badge, badge);
            var number = Text((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), 9 * scale,
                              FontWeights.Bold, Brushes.White, column);
            dc.DrawText(number, new Point(x, center.Y - number.Height / 2));

            dc.DrawText(names[i], new Point(x, top + (StepBadge + 3) * scale));

            bool[][] modules = LanInfo.QrModules(steps[i].QrText);
            // The cell is truncated to whole pixels so the modules stay sharp; the leftover space
            // is split on the two sides to centre the code in its column.
            int cell = (int)(column / modules.Length), size = cell * modules.Length;
            DrawQr(dc, modules, (int)Math.Round(x + (column - size) / 2), (int)Math.Round(codeTop), cell);
            // The two QR texts can need different module counts, so the texts go under the lower
            // of the two codes.
            lastBottom = Math.Max(lastBottom, Math.Round(codeTop) + size);
        }
        // The texts are drawn after the loop, because their top depends on the bottom of both
        // codes.
        for (int i = 0; i < steps.Length; i++)
            dc.DrawText(texts[i], new Point(left + i * (column + StepGap * scale), lastBottom));
        return lastBottom + texts.Max(c => c.Height);
    }


    /// <summary>I moduli del QR, <paramref name="cell"/> in pixel l’uno, a partire da sinistra e dall’alto, come rettangoli neri.</summary>
    private static void DrawQr(DrawingContext dc, bool[][] modules, int left, int top, int cell)
    {
        int count = modules.Length;
        var quadrato = new StreamGeometry();
        using (var figura = quadrato.Open())
            for (int r = 0; r < count; r++)
                for (int c = 0; c < count; c++)
                    if (modules[r][c])
                    {
                        double x = left + c * cell, y = top + r * cell;
                        // Each module is a closed, filled square of its own inside a single
                        // geometry, so the whole code is a single drawing with a single brush.
                        figura.BeginFigure(new Point(x, y), true, true);
                        figura.PolyLineTo([new Point(x + cell, y), new Point(x + cell, y + cell), new Point(x, y + cell)], false, false);
                    }
        quadrato.Freeze();
        var gruppo = new DrawingGroup();
        RenderOptions.SetEdgeMode(gruppo, EdgeMode.Aliased); // pixel a pixel, senza sfumature che unirebbero i quadratini
        gruppo.Children.Add(new GeometryDrawing(Brushes.Black, null, quadrato));
        dc.DrawDrawing(gruppo);
    }


    /// <summary>
    /// The size is given in typographic points and converted to pixels at Dpi: 30 pt becomes 83.3
    /// pixels.
    /// </summary>
    private static FormattedText Text(string text, double points, FontWeight weight, Brush brush) =>
        Text(text, points / 72 * Dpi, weight, brush, Width - 2 * Margin);

    /// <summary>
    /// With MaxTextWidth set, the text wraps inside the column or the margins, and it is centred
    /// within that width, not on the point.
    /// </summary>
    private static FormattedText Text(string text, double pixels, FontWeight weight, Brush brush, double maxWidth) =>
        new(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            pixels, brush, 1.0) { MaxTextWidth = maxWidth, TextAlignment = TextAlignment.Center };
}
