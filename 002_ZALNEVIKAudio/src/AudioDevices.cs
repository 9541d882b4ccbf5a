using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.Asio;

namespace ZALNEVIK.Audio;

/// <summary>Una uscita o entrata tra quelle alle quali il motore può agganciarsi.</summary>
public sealed record AudioDeviceInfo(string Id, string Name, bool IsDefault, bool IsCapture);

/// <summary>
/// L'uscita o entrata richiesta non c'è più (scheda staccata, o ASIO non installato):
/// <see cref="IsCapture"/> dice quale delle due.
/// </summary>
public sealed class DeviceMissingException(bool capture)
    : Exception(capture
        ? "L'ingresso audio scelto non è più disponibile."
        : "L'uscita audio scelta non è più disponibile.")
{
    public bool IsCapture { get; } = capture;
}

/// <summary>
/// Uscite audio disponibili. L'identificativo è quello del dispositivo MMDevice.
/// </summary>
public static class AudioDevices
{
    /// <summary>Le uscite DAC (render) attive.</summary>
    public static IReadOnlyList<AudioDeviceInfo> Outputs() => List(DataFlow.Render);

    /// <summary>Gli ingressi (microfoni) disponibili per la registrazione.</summary>
    public static IReadOnlyList<AudioDeviceInfo> Inputs() => List(DataFlow.Capture);

    /// <summary>
    /// L'identificativo dato risolto in quello del dispositivo attivo, altrimenti del predefinito.
    /// Null se non c'è dispositivo adatto.
    /// </summary>
    public static string? ResolveOutputId(string? id)
    {
        // Il dispositivo ASIO non è un endpoint MMDevice.
        if (AsioIds.IsAsio(id))
            return id;
        // Throws when there is no default device either, which becomes null here.
        try { return Resolve(id, DataFlow.Render).ID; }
        catch { return null; }
    }

    /// <summary>
    /// Il dispositivo richiesto tra quelli <b>attivi</b>, altrimenti il predefinito di sistema:
    /// così uno stacco o un cambio di uscita non impedisce il caricamento di un brano.
    /// </summary>
    internal static MMDevice Resolve(string? id, DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        if (!string.IsNullOrEmpty(id))
        {
            try
            {
                // GetDevice throws for an unknown id; a device present but not active also falls
                // through to the default.
                var device = enumerator.GetDevice(id);
                if (device.State == DeviceState.Active)
                    return device;
            }
            catch { /* dispositivo non più presente */ }
        }
        // Can throw when the system has no default endpoint for this flow.
        return enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
    }

    /// <summary>
    /// Il dispositivo richiesto, solo se attivo; senza identificativo, il predefinito di sistema.
    /// Se manca lancia <see cref="DeviceMissingException"/>.
    /// </summary>
    internal static MMDevice ResolveExact(string? id, DataFlow flow)
    {
        // Unlike Resolve, a given id is never swapped for the default, so a detached device is
        // reported instead of hidden.
        if (string.IsNullOrEmpty(id))
            return Resolve(null, flow);
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDevice(id);
            if (device.State == DeviceState.Active)
                return device;
        }
        catch { /* dispositivo non più presente */ }
        // IsCapture tells the caller whether the input or the output went missing.
        throw new DeviceMissingException(flow == DataFlow.Capture);
    }

    private static IReadOnlyList<AudioDeviceInfo> List(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        string? defaultId = null;
        // Without a default endpoint every entry simply has IsDefault false.
        try { defaultId = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia).ID; }
        catch { /* nessun dispositivo di default */ }
        var list = new List<AudioDeviceInfo>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            list.Add(new AudioDeviceInfo(device.ID, device.FriendlyName,
                device.ID == defaultId, flow == DataFlow.Capture));
        return list;
    }
}
