/*
 * Writes a minimal PDF in which each page is one 8-bit grayscale image stretched over the whole
 * page. The file is built in memory so the byte offset of each object can be recorded as it is
 * written. The xref table and trailer are then appended, and the result is copied to the output
 * stream.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace ZALNEVIK.Core.Pdf;

/// <summary>Piccolo generatore PDF per immagini in scala di grigio già pronte.</summary>
public static class PdfImagePage
{
    public const double A4WidthPt = 595.28;
    public const double A4HeightPt = 841.89;

    public static void Write(Stream output, byte[] gray, int width, int height,
        double pageWidthPt = A4WidthPt, double pageHeightPt = A4HeightPt)
        => Write(output, [gray], width, height, pageWidthPt, pageHeightPt);

    public static void Write(
        Stream output,
        IReadOnlyList<byte[]> pages,
        int width,
        int height,
        double pageWidthPt = A4WidthPt,
        double pageHeightPt = A4HeightPt)
    {
        // Each buffer holds one byte per pixel, and all pages share the same width and height.
        if (width <= 0 || height <= 0 || pages.Count == 0 || pages.Any(g => g.Length != width * height))
            throw new ArgumentException("Dimensioni dell'immagine non valide.", nameof(pages));

        string pw = Num(pageWidthPt), ph = Num(pageHeightPt);
        // The cm matrix scales the unit-square image to the page size, so the image fills the page
        // whatever its aspect ratio.
        var draw = Ascii($"q {pw} 0 0 {ph} 0 0 cm /Im0 Do Q");

        using var pdf = new MemoryStream();
        var offsets = new List<long>();
        // Object numbers follow write order: catalog 1, page tree 2, then for page i the page
        // object 3+3i, its image 4+3i and its content stream 5+3i. This is why Kids can be built
        // before any page is written.
        string kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{3 + 3 * i} 0 R"));

        void WriteAscii(string s) => pdf.Write(Ascii(s));
        void Object(string dict, byte[]? stream = null)
        {
            offsets.Add(pdf.Position);
            WriteAscii($"{offsets.Count} 0 obj\n{dict}\n");
            if (stream is not null)
            {
                WriteAscii("stream\n");
                pdf.Write(stream);
                WriteAscii("\nendstream\n");
            }
            WriteAscii("endobj\n");
        }

        WriteAscii("%PDF-1.4\n");
        pdf.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]);
        Object("<< /Type /Catalog /Pages 2 0 R >>");
        Object($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>");
        foreach (var gray in pages)
        {
            byte[] compressed;
            using (var z = new MemoryStream())
            {
                // FlateDecode expects zlib data. The compressor is disposed before ToArray so that
                // all data is flushed.
                using (var deflate = new ZLibStream(z, CompressionLevel.Optimal))
                    deflate.Write(gray);
                compressed = z.ToArray();
            }
            int page = offsets.Count + 1;
            Object($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pw} {ph}] /Resources << /XObject << /Im0 {page + 1} 0 R >> >> /Contents {page + 2} 0 R >>");
            Object($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceGray " +
                   $"/BitsPerComponent 8 /Filter /FlateDecode /Length {compressed.Length} >>", compressed);
            Object($"<< /Length {draw.Length} >>", draw);
        }

        long xref = pdf.Position;
        var table = new StringBuilder($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        // Each entry holds a 10-digit offset, a generation number and a marker, and is exactly 20
        // bytes including the newline.
        foreach (var o in offsets) table.Append(CultureInfo.InvariantCulture, $"{o:D10} 00000 n \n");
        table.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        WriteAscii(table.ToString());
        pdf.Position = 0;
        pdf.CopyTo(output);
    }

    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
}
