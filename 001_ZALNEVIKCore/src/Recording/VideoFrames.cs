using System.Runtime.InteropServices;

namespace ZALNEVIK.Core.Recording;

// Conversioni e ridimensionamenti di fotogrammi BGRA per l'anteprima e la registrazione
public static class VideoFrames
{
    public const int Fps = 30;
    // Al massimo metà dei processori
    private static readonly ParallelOptions Cores = new() { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) };

    // Dimensioni pari del video per un'altezza, nel rapporto dello schermo (16:9 se sconosciuto)
    public static (int Width, int Height) Size(int height, double screenWidth, double screenHeight)
    {
        // Width is rounded to an even number and at least 2, since video encoders need even sizes.
        var ratio = screenWidth > 0 && screenHeight > 0 ? screenWidth / screenHeight : 16.0 / 9;
        // An odd height loses one row: 721 becomes 720.
        height -= height % 2;
        return (Math.Max(2, (int)Math.Round(height * ratio / 2) * 2), height);
    }

    // Bit rate secondo l'altezza del video
    public static int BitRate(int height) => height < 720 ? 2_500_000 : height < 1080 ? 5_000_000 : 8_000_000;

    private const uint Mask = 0x00FF00FF; // rosso e blu insieme, nelle due metà di un pixel BGRA

    // Ridimensionamento bilineare, senza dipendere da librerie grafiche
    public static void Scale(byte[] src, int sw, int sh, byte[] dst, int dw, int dh)
    {
        var x0 = new int[dw];
        var x1 = new int[dw];
        var wx = new float[dw];
        for (int x = 0; x < dw; x++) (x0[x], x1[x], wx[x]) = Source(x, sw, dw);
        Parallel.For(0, dh, Cores, y =>
        {
            var (y0, y1, wy) = Source(y, sh, dh);
            var a = src.AsSpan(y0 * sw * 4, sw * 4);
            var b = src.AsSpan(y1 * sw * 4, sw * 4);
            var line = dst.AsSpan(y * dw * 4, dw * 4);
            for (int x = 0; x < dw; x++)
            {
                int i = x0[x] * 4, j = x1[x] * 4;
                float wx2 = wx[x];
                for (int c = 0; c < 4; c++)
                {
                    float top = a[i + c] + (a[j + c] - a[i + c]) * wx2;
                    float bottom = b[i + c] + (b[j + c] - b[i + c]) * wx2;
                    line[x * 4 + c] = (byte)(top + (bottom - top) * wy + 0.5f);
                }
            }
        });
    }

    // La sorgente del punto i, con la posizione frazionaria fra lui e il seguente
    private static (int P0, int P1, float W) Source(int i, int sourceSize, int size)
    {
        // Pixel centres are matched: halving 4 pixels to 2 takes sources 0.5 and 2.5.
        double s = Math.Max(0, (i + 0.5) * sourceSize / size - 0.5);
        int p0 = Math.Min((int)s, sourceSize - 1);
        return (p0, Math.Min(p0 + 1, sourceSize - 1), (float)(s - p0));
    }

    // Riempie tutto dst con src ridimensionata nel rettangolo (left, top, width, height), ripetendone il
    // bordo fuori dal rettangolo; opacity da 0 a 1 sfuma verso il nero. Pesi bilineari interi a 8 bit
    public static void Place(byte[] src, int sw, int sh, byte[] dst, int dw, int dh,
        double left, double top, double width, double height, double opacity = 1)
    {
        var x0 = new int[dw];
        var x1 = new int[dw];
        var w = new uint[dw];
        // Scale factors from destination pixels back to source pixels in the rectangle.
        double kx = sw / width, ky = sh / height;
        for (int x = 0; x < dw; x++) (x0[x], x1[x], w[x]) = Weight((x + 0.5 - left) * kx - 0.5, sw);
        // Opacity becomes 0-256, where 256 means fully opaque and skips the fade.
        uint alpha = (uint)Math.Round(Math.Clamp(opacity, 0.0, 1.0) * 256);
        Parallel.For(0, dh, Cores, y =>
        {
            var (y0, y1, wy) = Weight((y + 0.5 - top) * ky - 0.5, sh);
            var a = MemoryMarshal.Cast<byte, uint>(src.AsSpan(0, sw * sh * 4));
            var top2 = a.Slice(y0 * sw, sw);
            var bot = a.Slice(y1 * sw, sw);
            var line = MemoryMarshal.Cast<byte, uint>(dst.AsSpan(y * dw * 4, dw * 4));
            for (int x = 0; x < dw; x++)
            {
                // Green and alpha sit in the upper half of each 16-bit lane and red and blue in
                // the lower, so two channels interpolate in one multiply.
                uint over = Lerp(Lerp(top2[x0[x]], top2[x1[x]], w[x]), Lerp(bot[x0[x]], bot[x1[x]], w[x]), wy);
                line[x] = alpha == 256 ? over : Lerp(0, over, alpha);
            }
        });
    }

    // Dimezza un fotogramma BGRA con la media di ogni quartetto di pixel; reuse viene riusato se ha
    // già la misura giusta
    public static (byte[] Pixels, int W, int H) Half(byte[] src, int sw, int sh, byte[]? reuse = null)
    {
        // Odd sizes lose the last row or column; repeated edge pixels keep a 1-pixel source
        // readable.
        int w = Math.Max(1, sw / 2), h = Math.Max(1, sh / 2);
        var dst = reuse is { Length: var n } && n == w * h * 4 ? reuse : new byte[w * h * 4];
        Parallel.For(0, h, Cores, y =>
        {
            var a = MemoryMarshal.Cast<byte, uint>(src.AsSpan(0, sw * sh * 4));
            var row0 = a.Slice(Math.Min(2 * y, sh - 1) * sw, sw);
            var row1 = a.Slice(Math.Min(2 * y + 1, sh - 1) * sw, sw);
            var line = MemoryMarshal.Cast<byte, uint>(dst.AsSpan(y * w * 4, w * 4));
            for (int x = 0; x < w; x++)
            {
                int x0 = Math.Min(2 * x, sw - 1), x1 = Math.Min(2 * x + 1, sw - 1);
                line[x] = Average(row0[x0], row0[x1], row1[x0], row1[x1]);
            }
        });
        return (dst, w, h);
    }

    // Punti e peso bilineare a 8 bit per la posizione s, fermata dentro la sorgente
    private static (int P0, int P1, uint W) Weight(double s, int size)
    {
        // Positions outside the source are clamped to its edge, which repeats the border outside
        // the rectangle.
        s = Math.Clamp(s, 0, size - 1);
        int p0 = (int)s;
        return (p0, Math.Min(p0 + 1, size - 1), (uint)((s - p0) * 256 + 0.5));
    }

    // Da a verso b con peso w da 0 a 256, due canali alla volta
    private static uint Lerp(uint a, uint b, uint w)
    {
        // 0x800080 adds half of 256 to each channel for rounding before the shift.
        uint rb = ((a & Mask) * (256 - w) + (b & Mask) * w + 0x800080) >> 8 & Mask;
        // Green and alpha stay shifted up by 8, so masking the high bytes puts them back in place
        // without shifting.
        uint g = ((a >> 8 & Mask) * (256 - w) + (b >> 8 & Mask) * w + 0x800080) & 0xFF00FF00;
        return rb | g;
    }

    // Media arrotondata di quattro pixel BGRA, due canali alla volta
    private static uint Average(uint a, uint b, uint c, uint d)
    {
        // 0x20002 adds 2 to each lane so dividing the sum of four by 4 rounds.
        uint rb = ((a & Mask) + (b & Mask) + (c & Mask) + (d & Mask) + 0x20002) >> 2 & Mask;
        // Shifting the sum left by 6 divides by 4 and moves green and alpha back up by 8 at once.
        uint g = (((a >> 8 & Mask) + (b >> 8 & Mask) + (c >> 8 & Mask) + (d >> 8 & Mask) + 0x20002) << 6) & 0xFF00FF00;
        return rb | g;
    }

    // Da NV12 (piano Y e piano UV interleaved) a BGRA, ritagliando il rettangolo visibile;
    // bt709 sceglie la matrice BT.709 invece della BT.601
    public static void Nv12ToBgra(byte[] src, int stride, int codedHeight, int left, int top,
        int width, int height, byte[] dst, bool bt709)
    {
        // Coefficienti in 1/1024, per il range limitato
        var (rv, gu, gv, bu) = bt709 ? (1836, 218, 546, 2163) : (1634, 401, 832, 2066);
        int chroma = stride * codedHeight;
        Parallel.For(0, height, Cores, y =>
        {
            // The chroma plane follows luma and has one row for each two luma rows.
            int row = (top + y) * stride, crow = chroma + (top + y) / 2 * stride;
            var line = MemoryMarshal.Cast<byte, uint>(dst.AsSpan(y * width * 4, width * 4));
            for (int x = 0; x < width; x++)
            {
                // 1192/1024 stretches limited range luma 16-235 to 0-255.
                int c = 1192 * Math.Max(0, src[row + left + x] - 16);
                // The chroma index is rounded down to even because one U/V pair serves two pixels.
                int i = crow + ((left + x) & ~1), u = src[i] - 128, v = src[i + 1] - 128;
                int r = (c + rv * v + 512) >> 10;
                int g = (c - gu * u - gv * v + 512) >> 10;
                int b = (c + bu * u + 512) >> 10;
                line[x] = (uint)(0xFF000000 | Math.Clamp(r, 0, 255) << 16 | Math.Clamp(g, 0, 255) << 8 | Math.Clamp(b, 0, 255));
            }
        });
    }

    // Piani Y, U e V separati, a 8 bit o più (campioni di due byte little-endian); shiftX e shiftY sono il
    // sottocampionamento del croma; rv/gu/gv/bu come in Nv12ToBgra
    public static void YuvToBgra(byte[] src, int yStride, int uOffset, int vOffset, int uvStride,
        int shiftX, int shiftY, int bits, int width, int height, byte[] dst, bool bt709, bool fullRange)
    {
        // Full range uses luma as it is; limited range subtracts 16 and stretches it.
        int ky = fullRange ? 1024 : 1192;
        int y0 = fullRange ? 0 : 16;
        var (rv, gu, gv, bu) = fullRange
            ? (bt709 ? (1613, 192, 479, 1900) : (1436, 352, 731, 1815))
            : (bt709 ? (1836, 218, 546, 2163) : (1634, 401, 832, 2066));
        bool wide = bits > 8;
        // 10-bit samples shift right by 2 to fit 8 bits.
        int shift = bits - 8;
        Parallel.For(0, height, Cores, y =>
        {
            int row = y * yStride, crow = (y >> shiftY) * uvStride;
            var line = MemoryMarshal.Cast<byte, uint>(dst.AsSpan(y * width * 4, width * 4));
            for (int x = 0; x < width; x++)
            {
                int c = ky * Math.Max(0, Sample(src, row, x, wide, shift) - y0);
                int u = 0, v = 0;
                if (uOffset >= 0) // uOffset negativo: solo luminanza
                {
                    int i = x >> shiftX;
                    u = Sample(src, uOffset + crow, i, wide, shift) - 128;
                    v = Sample(src, vOffset + crow, i, wide, shift) - 128;
                }
                int r = (c + rv * v + 512) >> 10;
                int g = (c - gu * u - gv * v + 512) >> 10;
                int b = (c + bu * u + 512) >> 10;
                line[x] = (uint)(0xFF000000 | Math.Clamp(r, 0, 255) << 16 | Math.Clamp(g, 0, 255) << 8 | Math.Clamp(b, 0, 255));
            }
        });
    }

    // Un campione ridotto a 8 bit
    private static int Sample(byte[] src, int row, int x, bool wide, int shift) =>
        wide ? (src[row + 2 * x] | src[row + 2 * x + 1] << 8) >> shift : src[row + x];
}
