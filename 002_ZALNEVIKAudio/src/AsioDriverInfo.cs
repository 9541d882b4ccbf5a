using System.Reflection;
using NAudio.Wave;
using NAudio.Wave.Asio;

namespace ZALNEVIK.Audio;

/// <summary>
/// Accesso diretto all'interfaccia ASIO, a fianco di ciò che NAudio espone: dati del driver
/// (latenze, sample rate).
/// </summary>
internal static class AsioDriverInfo
{
    // L'interfaccia ASIO di NAudio non la espone: si legge il campo privato.
    private static readonly FieldInfo? DriverField =
        typeof(AsioOut).GetField("driver", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// Null if NAudio has no such field, or the value is not an AsioDriverExt.
    /// </summary>
    private static AsioDriver? Driver(AsioOut asio)
        => DriverField?.GetValue(asio) is AsioDriverExt ext ? ext.Driver : null;

    public static int? SampleRate(AsioOut asio)
    {
        try
        {
            double rate = Driver(asio)?.GetSampleRate() ?? 0;
            // A driver rate of 0 or less, or a failed call, gives null so the caller can choose a
            // fallback.
            return rate > 0 ? (int)Math.Round(rate) : null;
        }
        catch { return null; }
    }

    public static int? InputLatency(AsioOut asio)
    {
        try
        {
            var driver = Driver(asio);
            if (driver is null)
                return null;
            driver.GetLatencies(out int input, out _);
            // Only positive latencies count, so 0 falls back to the caller's value.
            return input > 0 ? input : null;
        }
        catch { return null; }
    }
}
