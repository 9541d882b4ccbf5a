/*
 * Turns a Content record into an A4 PDF. It lays the content out as a WPF FlowDocument, paginates
 * it and rasterises each page, then hands the grey rasters to PdfImagePage. Build assembles the
 * blocks: a title, three label/value sections through Section, the optional song table through
 * SongTable and Row, and the closing paragraphs. Save then splits that document into A4 pages and
 * draws each one over a white rectangle into a bitmap at Dpi. Each bitmap is converted to one byte
 * per pixel before writing. Pt and Language are shared helpers for font sizes and culture-aware
 * formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.I18n;
using ZALNEVIK.Core.MusicPrograms;
using ZALNEVIK.Core.Pdf;
using ZALNEVIK.Core.Updates;

namespace ZALNEVIK.App.Services;

/// <summary>Renders the music-program PDF as a WPF <see cref="FlowDocument"/>,
/// paginates it, draws every page to an 8-bit grey bitmap and assembles the
/// document with <see cref="PdfImagePage"/>. A4 portrait.</summary>
public static class MusicProgramPdf
{
    /// <summary>Everything the PDF is made of: the snapshot data, the venue
    /// and the song list with its totals.</summary>
    public sealed record Content(
        Venue Venue,
        MusicProgramData Data,
        string Playlist,
        IReadOnlyList<ProgramSong> Songs,
        int TotalSongs,
        int TotalPlays);

    /// <summary>
    /// Raster resolution. Save derives the pixel size from it: 793.70 / 96 * 200 = 1653.5, rounded
    /// to 1654 wide, and 1122.52 / 96 * 200 = 2338.6, rounded to 2339 high, so each page buffer
    /// holds about 3.9 million bytes.
    /// </summary>
    private const int Dpi = 200;
    /// <summary>
    /// 210 mm and 297 mm expressed in 1/96-inch units (mm / 25.4 * 96).
    /// </summary>
    private const double PageWidth = 793.7007874015749;   // A4 in device-independent px
    private const double PageHeight = 1122.5196850393702;

    private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(170, 170, 170));
    private static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(85, 85, 85));

    public static void Save(string path, Content content)
    {
        // The paginator's page size is set before ComputePageCount so that PageCount, used as the
        // loop bound below, reflects A4 pages.
        DocumentPaginator paginator = ((IDocumentPaginatorSource)Build(content)).DocumentPaginator;
        paginator.PageSize = new Size(PageWidth, PageHeight);
        paginator.ComputePageCount();

        // Both sides must be computed from the same constants as the RenderTargetBitmap below,
        // because the raster buffer and its stride assume exactly width × height pixels.
        int width = (int)Math.Round(PageWidth / 96 * Dpi), height = (int)Math.Round(PageHeight / 96 * Dpi);
        var pages = new List<byte[]>();
        for (int i = 0; i < paginator.PageCount; i++)
        {
            var visual = new DrawingVisual();
            using (DrawingContext d = visual.RenderOpen())
            {
                // The page visual only paints what it contains, so a full white rectangle is
                // rendered first to give every pixel an opaque background before the grey
                // conversion.
                d.DrawRectangle(Brushes.White, null, new Rect(0, 0, PageWidth, PageHeight));
            }
            // Rendering at Dpi rather than 96 makes WPF scale the page's device-independent units
            // onto the larger pixel grid.
            var bitmap = new RenderTargetBitmap(width, height, Dpi, Dpi, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Render(paginator.GetPage(i).Visual);

            // Gray8 stores one byte per pixel, so the stride passed to CopyPixels equals width and
            // the array is exactly width * height long.
            var gray = new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0);
            var raster = new byte[width * height];
            gray.CopyPixels(raster, width, 0);
            pages.Add(raster);
        }
        using var stream = File.Create(path);
        // Every raster shares one pixel size and is placed on an A4 page given in points, so the
        // image fills the page regardless of Dpi.
        PdfImagePage.Write(stream, pages, width, height, PdfImagePage.A4WidthPt, PdfImagePage.A4HeightPt);
    }

    private static FlowDocument Build(Content c)
    {
        MusicProgramData data = c.Data;
        Venue venue = c.Venue;

        // ColumnWidth equal to the page width keeps the text in a single column; PagePadding of 56
        // units is a 42 pt margin on every side.
        var doc = new FlowDocument
        {
            PageWidth = PageWidth,
            PageHeight = PageHeight,
            ColumnWidth = PageWidth,
            PagePadding = new Thickness(56),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = Pt(10),
            Foreground = Brushes.Black,
            Background = Brushes.White,
        };

        doc.Blocks.Add(new Paragraph(new Run(L.T("Programma musicale")))
        {
            FontSize = Pt(18),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0),
        });
        doc.Blocks.Add(new Paragraph(new Run(L.T("Riepilogo dell'evento") + " – " + c.Playlist))
        {
            Foreground = Dim,
            Margin = new Thickness(0, 2, 0, 0),
        });

        // Section drops rows with a blank value, so empty venue fields do not appear. The contact
        // line joins only the non-blank parts with " · ".
        Section(doc, L.T("Luogo dell’evento"),
        [
            (L.T("Nome / Ragione sociale"), venue.Name),
            (L.T("CF / P.IVA"), venue.TaxId),
            (L.T("Indirizzo"), venue.FullAddress),
            (L.T("Telefono"), venue.Phone),
            (L.T("Email"), venue.Email),
            (L.T("Referente"), string.Join(" · ",
                new[] { venue.ContactName, venue.ContactEmail, venue.ContactPhone }
                    .Where(s => !string.IsNullOrWhiteSpace(s)))),
            (L.T("Note"), venue.Notes),
        ]);

        Section(doc, L.T("Responsabile musicale"),
        [
            (L.T("Nome / Ragione sociale"), data.ManagerName),
            (L.T("CF / P.IVA"), data.ManagerTaxId),
        ]);

        // The stored date is parsed strictly as yyyy-MM-dd and shown in the long date form of the
        // UI language. Anything else is printed unchanged.
        string date = DateOnly.TryParseExact(data.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateOnly d) ? d.ToString("D", Language) : data.Date;
        Section(doc, L.T("Evento"),
        [
            (L.T("Data"), date),
            (L.T("Orario"), data.Start + " – " + data.End),
            (L.T("Tipologia evento"), data.EventType),
            (L.T("Richiede la licenza"), MusicProgramData.Text(data.Applicant)),
            (L.T("Stato della pratica"), MusicProgramData.Text(data.Status)),
            (L.T("Numero totale brani"), c.TotalSongs.ToString(CultureInfo.CurrentCulture)),
            (L.T("Numero totale esecuzioni"), c.TotalPlays.ToString(CultureInfo.CurrentCulture)),
            (L.T("Note"), data.Notes),
        ]);

        // A null list omits the heading and the table. An empty list still prints the heading and
        // the header row.
        IReadOnlyList<ProgramSong>? songs = c.Songs;
        if (songs is not null)
        {
            SongTable(doc, songs);
        }

        // There are three outcomes: no file gives the placeholder, a file with an export time
        // gives "name (time)", and a file without a time gives the name alone.
        string csv = data.CsvFile is null
            ? L.T("non ancora esportato")
            : data.CsvExportedAt is { } at
                ? data.CsvFile + " (" + at.ToString("g", Language) + ")"
                : data.CsvFile;
        doc.Blocks.Add(new Paragraph(new Run(L.T("File CSV esportato: {0}", csv)))
        {
            Margin = new Thickness(0, 18, 0, 0),
        });
        doc.Blocks.Add(new Paragraph(new Run(L.T(
            "Generato il {0} con SolsaVex {1}",
            DateTime.Now.ToString("g", Language), UpdateManifest.Text(UpdateService.Current))))
        {
            Margin = new Thickness(0, 2, 0, 0),
        });
        doc.Blocks.Add(new Paragraph(new Run(L.T(
            "Il presente documento è da considerarsi come un riepilogo interno, non costituisce licenza e non si sostituisce all'invio ufficiale dei dati all'ente preposto.")))
        {
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(0, 8, 0, 0),
            BorderBrush = Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            FontStyle = FontStyles.Italic,
            Foreground = Dim,
        });
        return doc;
    }

    /// <summary>
    /// Two star columns at 1 : 2.6 give the label about 28% of the width (1 / 3.6). If every value
    /// is blank, the heading and an empty table are still added.
    /// </summary>
    private static void Section(FlowDocument doc, string title, (string Label, string Value)[] rows)
    {
        doc.Blocks.Add(Heading(title));
        var table = new Table { CellSpacing = 0 };
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(2.6, GridUnitType.Star) });
        var group = new TableRowGroup();
        foreach ((string label, string value) in rows.Where(r => !string.IsNullOrWhiteSpace(r.Value)))
        {
            var row = new TableRow();
            row.Cells.Add(new TableCell(new Paragraph(new Run(label)) { Foreground = Dim, Margin = new Thickness(0, 1, 0, 1) }));
            row.Cells.Add(new TableCell(new Paragraph(new Run(value.Trim())) { Margin = new Thickness(0, 1, 0, 1) }));
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// Uppercases with the current culture and draws a 1-unit rule under the text as a section
    /// divider.
    /// </summary>
    private static Paragraph Heading(string text) => new(new Run(text.ToUpper(CultureInfo.CurrentCulture)))
    {
        FontSize = Pt(10.5),
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 16, 0, 4),
        Padding = new Thickness(0, 0, 0, 2),
        BorderBrush = Line,
        BorderThickness = new Thickness(0, 0, 0, 1),
    };

    private static void SongTable(FlowDocument doc, IReadOnlyList<ProgramSong> songs)
    {
        doc.Blocks.Add(Heading(L.T("Brani")));
        // Column widths and alignment flags are indexed per cell, so Headers() and Cells(song)
        // must return at most six entries. Row reads right[i] for each cell, and more cells would
        // index past the array. The fourth and fifth columns are right-aligned.
        double[] widths = [3.0, 2.4, 2.2, 0.9, 1.3, 1.8];
        bool[] right = [false, false, false, true, true, false];
        var table = new Table { CellSpacing = 0, FontSize = Pt(8.5) };
        foreach (double w in widths)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });
        }

        var group = new TableRowGroup();
        group.Rows.Add(Row(SetlistCsv.Headers(), right, header: true));
        foreach (ProgramSong song in songs)
        {
            group.Rows.Add(Row(SetlistCsv.Cells(song), right, header: false));
        }
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);
    }

    /// <summary>
    /// Header cells get semi-bold text and a 1-unit bottom rule; body cells get a 0.5 rule, which
    /// separates the rows.
    /// </summary>
    private static TableRow Row(string[] cells, bool[] right, bool header)
    {
        var row = new TableRow();
        for (int i = 0; i < cells.Length; i++)
        {
            var paragraph = new Paragraph(new Run(cells[i]))
            {
                Margin = new Thickness(0),
                TextAlignment = right[i] ? TextAlignment.Right : TextAlignment.Left,
                FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
            };
            row.Cells.Add(new TableCell(paragraph)
            {
                Padding = new Thickness(3, 2, 3, 2),
                BorderBrush = Line,
                BorderThickness = new Thickness(0, 0, 0, header ? 1 : 0.5),
            });
        }
        return row;
    }

    /// <summary>
    /// Resolved on every access from the current UI language code, so dates follow a language
    /// switch made while the app runs.
    /// </summary>
    private static CultureInfo Language => CultureInfo.GetCultureInfo(L.CurrentCode);

    /// <summary>
    /// Points to 1/96-inch units: 10 pt becomes 10 * 96 / 72 ≈ 13.33.
    /// </summary>
    private static double Pt(double points) => points * 96.0 / 72.0;
}
