using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ZALNEVIK.Core;

/// <summary>
/// Übergibt einen zweiten Start an die Instanz, die schon läuft.
///
/// Pro Datenordner gibt es eine Instanz.
/// </summary>
public sealed class SingleInstance : IDisposable {
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _cts = new();
    private readonly string _pipeName;

    public bool IsFirst { get; }

    public SingleInstance(string dataDir) {
        // Full path, trailing separator removed and upper-cased, so differently spelled paths to
        // one folder map to one instance.
        var key = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDir)).ToUpperInvariant();
        // The first 16 hex characters of the hash give a short, stable name per data folder,
        // shared by mutex and pipe.
        _pipeName = "IxletiaKaraokePlayer-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16];
        // Only the creator of the named mutex is first; the mutex lives until Dispose, which
        // releases the claim.
        _mutex = new Mutex(false, "Local\\" + _pipeName, out var created);
        IsFirst = created;
    }

    /// <summary>Übergibt die Argumente an die andere Instanz. Nach spätestens timeoutMs giveup</summary>
    public bool Send(IEnumerable<string> args, int timeoutMs = 10000) {
        try {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Throws TimeoutException if no server is listening within timeoutMs, reported as
            // false.
            client.Connect(timeoutMs);
            using var w = new StreamWriter(client);
            // Arguments are newline-joined; the receiver splits on newline, so an argument
            // containing a newline arrives split.
            w.Write(string.Join("\n", args));
            return true;
        } catch (Exception ex) when (ex is TimeoutException or IOException) {
            return false; // No response from the other side
        }
    }

    /// <summary>Wartet auf die Argumente weiterer Starts.</summary>
    public void Listen(Action<string[]> received) => _ = Task.Run(async () => {
        while (!_cts.IsCancellationRequested) {
            try {
                // A fresh single-connection server per loop, so each later launch is served one at
                // a time.
                await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_cts.Token);
                using var reader = new StreamReader(server);
                var text = await reader.ReadToEndAsync(_cts.Token);
                // Empty entries are dropped, so sending no arguments calls received with an empty
                // array.
                received(text.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            } catch (OperationCanceledException) {
                // Cancellation from Dispose ends the loop for good.
                break;
            } catch (IOException) {
                // Client closed abruptly — just wait again
            }
        }
    });

    public void Dispose() {
        // Cancel first so the listener stops waiting before the mutex is released.
        _cts.Cancel();
        _mutex.Dispose();
    }
}
