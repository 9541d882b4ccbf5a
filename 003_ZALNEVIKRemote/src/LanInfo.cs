using System.Net.NetworkInformation;
using System.Net.Sockets;
using QRCoder;

namespace ZALNEVIK.Remote;

/// <summary>This computer's address on the local network, the pages' addresses and their QR codes.</summary>
public static class LanInfo
{
    /// <summary>
    /// The IPv4 address phones can reach: from a network card that is up, preferring one with a
    /// gateway (the venue's router). Null when there is no network.
    /// </summary>
    public static string? Address() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
        .Select(n => n.GetIPProperties())
        .OrderByDescending(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
        .SelectMany(p => p.UnicastAddresses.Select(u => u.Address))
        // Link-local addresses (169.254.x.x) mean no network was joined.
        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && a.GetAddressBytes() is not [127, ..] and not [169, 254, ..])
        ?.ToString();

    public static string Url(string address, int port) => $"http://{address}:{port}";

    public static string ControlUrl(string address, int port, string key) => Url(address, port) + "/regia?key=" + key;

    /// <summary>The QR code as PNG bytes, <paramref name="moduleSize"/> pixels a module, quiet zone included.</summary>
    public static byte[] QrPng(string text, int moduleSize = 10)
    {
        using var data = Encode(text);
        return new PngByteQRCode(data).GetGraphic(moduleSize);
    }

    /// <summary>The QR code's modules, quiet zone included: true is dark; rows and columns are as many.</summary>
    public static bool[][] QrModules(string text)
    {
        using var data = Encode(text);
        return [.. data.ModuleMatrix.Select(row =>
        {
            var modules = new bool[row.Length];
            row.CopyTo(modules, 0);
            return modules;
        })];
    }

    private static QRCodeData Encode(string text)
    {
        using var generator = new QRCodeGenerator();
        return generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
    }
}
