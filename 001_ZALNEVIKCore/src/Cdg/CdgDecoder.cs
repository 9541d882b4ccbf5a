namespace ZALNEVIK.Core.Cdg;

/// <summary>
/// CD+G graphics: the .cdg file is a run of 24-byte subcode packets, 300 a second. Each packet
/// draws into a 300 x 216 screen of 16 palette colours (6 x 12 tiles, 50 x 18 of them).
/// </summary>
public sealed class CdgDecoder
{
    public const int Width = 300, Height = 216;
    private const int PacketSize = 24, PacketsPerSecond = 300;
    private const int TileWidth = 6, TileHeight = 12;

    private readonly byte[] _data;
    private readonly byte[] _pixels = new byte[Width * Height];
    private readonly int[] _palette = new int[16];
    private long _next;
    private int _hOffset, _vOffset;

    public CdgDecoder(byte[] data) => _data = data;

    /// <summary>The packet that is due at the given time.</summary>
    public static long PacketAt(long ms) => Math.Max(0, ms) * PacketsPerSecond / 1000;

    /// <summary>Applies every packet before <paramref name="packet"/>; true when the screen may have changed.</summary>
    public bool AdvanceTo(long packet)
    {
        packet = Math.Min(packet, _data.Length / PacketSize);
        if (packet == _next) return false;
        // Going back replays from the start, since packets only draw over what is there.
        if (packet < _next) Reset();
        for (; _next < packet; _next++) Apply((int)(_next * PacketSize));
        return true;
    }

    /// <summary>The screen as Bgr32 pixels, 300 x 216, with the scroll offsets applied.</summary>
    public void Render(int[] target)
    {
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                int sx = (x + _hOffset) % Width, sy = (y + _vOffset) % Height;
                target[y * Width + x] = _palette[_pixels[sy * Width + sx]];
            }
    }

    private void Reset()
    {
        Array.Clear(_pixels);
        Array.Clear(_palette);
        _next = 0;
        _hOffset = _vOffset = 0;
    }

    private void Apply(int at)
    {
        if ((_data[at] & 0x3F) != 9) return;
        var d = _data.AsSpan(at + 4, 16);
        switch (_data[at + 1] & 0x3F)
        {
            case 1: Preset(d[0] & 0x0F, border: false); break;
            case 2: Preset(d[0] & 0x0F, border: true); break;
            case 6: Tile(d, xor: false); break;
            case 38: Tile(d, xor: true); break;
            case 20: Scroll(d, copy: false); break;
            case 24: Scroll(d, copy: true); break;
            case 30: LoadColors(d, 0); break;
            case 31: LoadColors(d, 8); break;
        }
    }

    private void Preset(int color, bool border)
    {
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                if (!border || x < TileWidth || x >= Width - TileWidth || y < TileHeight || y >= Height - TileHeight)
                    _pixels[y * Width + x] = (byte)color;
    }

    private void Tile(ReadOnlySpan<byte> d, bool xor)
    {
        int color0 = d[0] & 0x0F, color1 = d[1] & 0x0F;
        int row = d[2] & 0x1F, column = d[3] & 0x3F;
        int top = row * TileHeight, left = column * TileWidth;
        if (top + TileHeight > Height || left + TileWidth > Width) return;
        for (int y = 0; y < TileHeight; y++)
            for (int x = 0; x < TileWidth; x++)
            {
                int color = (d[4 + y] >> (5 - x) & 1) != 0 ? color1 : color0;
                ref byte p = ref _pixels[(top + y) * Width + left + x];
                p = (byte)(xor ? p ^ color : color);
            }
    }

    private void Scroll(ReadOnlySpan<byte> d, bool copy)
    {
        int color = d[0] & 0x0F;
        int hCommand = (d[1] & 0x30) >> 4, vCommand = (d[2] & 0x30) >> 4;
        _hOffset = Math.Min(d[1] & 0x07, TileWidth - 1);
        _vOffset = Math.Min(d[2] & 0x0F, TileHeight - 1);
        int dx = hCommand == 1 ? TileWidth : hCommand == 2 ? -TileWidth : 0;
        int dy = vCommand == 1 ? TileHeight : vCommand == 2 ? -TileHeight : 0;
        if (dx == 0 && dy == 0) return;
        var old = (byte[])_pixels.Clone();
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                int sx = x + dx, sy = y + dy;
                bool inside = sx >= 0 && sx < Width && sy >= 0 && sy < Height;
                _pixels[y * Width + x] = inside ? old[sy * Width + sx]
                    : copy ? old[(sy + Height) % Height * Width + (sx + Width) % Width] : (byte)color;
            }
    }

    private void LoadColors(ReadOnlySpan<byte> d, int first)
    {
        for (int i = 0; i < 8; i++)
        {
            int hi = d[2 * i] & 0x3F, lo = d[2 * i + 1] & 0x3F;
            int r = hi >> 2 & 0x0F, g = (hi & 0x03) << 2 | lo >> 4 & 0x03, b = lo & 0x0F;
            _palette[first + i] = r * 17 << 16 | g * 17 << 8 | b * 17;
        }
    }
}
