namespace ZALNEVIK.Remote;

/// <summary>
/// Abstraction over the local playback so remote commands drive the same controls as the UI.
/// </summary>
public interface IRemoteControl
{
    /// <summary>Snapshot of the current playback state.</summary>
    RemotePlayerState State { get; }

    /// <summary>Raised when the state changes, so it can be pushed to the remote clients.</summary>
    event System.Action? StateChanged;

    /// <summary>Runs a remote command; returns false when it can't be honoured.</summary>
    System.Threading.Tasks.Task<bool> RunAsync(RemoteCommand command, System.Threading.CancellationToken ct);
}
