namespace Allalin.UI;

/// <summary>
/// The lifecycle state of a single SSH connection managed by <see cref="SshConnectionManager"/>.
/// </summary>
public enum SshConnectionState
{
    /// <summary>Not connected and idle. The initial state and the state after a clean disconnect.</summary>
    Disconnected = 0,

    /// <summary>Establishing the SSH (and chained SFTP) session. Blocking work in flight.</summary>
    Connecting = 1,

    /// <summary>The session is established and ready for administration operations.</summary>
    Connected = 2,

    /// <summary>Tearing the session down. Blocking work in flight.</summary>
    Disconnecting = 3,

    /// <summary>The last attempt failed; the message and reason describe why.</summary>
    Failed = 4,

    /// <summary>The session ended without being asked to; it can be connected again.</summary>
    Lost = 5,
}

/// <summary>
/// Carries the previous and current status of an SSH connection to state-changed subscribers.
/// </summary>
/// <param name="previous">the status before the change.</param>
/// <param name="current">the status after the change.</param>
public sealed class SshConnectionStateChangedEventArgs(
    SshConnectionStatus previous,
    SshConnectionStatus current) : EventArgs
{
    /// <summary>Gets the status before the change.</summary>
    public SshConnectionStatus Previous { get; } = previous ?? throw new ArgumentNullException(nameof(previous));

    /// <summary>Gets the status after the change.</summary>
    public SshConnectionStatus Current { get; } = current ?? throw new ArgumentNullException(nameof(current));

    /// <summary>Gets the stable id of the connection whose state changed.</summary>
    public Guid ConnectionId => Current.ConnectionId;
}

/// <summary>
/// The observable lifecycle status of a single SSH connection.
/// </summary>
/// <param name="ConnectionId">the stable id of the connection this status belongs to.</param>
/// <param name="State">the current lifecycle state.</param>
/// <param name="Since">when <paramref name="State"/> was entered, in UTC.</param>
/// <param name="Message">the user-facing detail for the current state; always safe to display. May be <see langword="null"/>.</param>
/// <param name="Reason">the failure classification when <paramref name="State"/> is
/// <see cref="SshConnectionState.Failed"/>; otherwise <see langword="null"/>.</param>
/// <param name="Server">the <c>host:port</c> connected to, when <paramref name="State"/> is
/// <see cref="SshConnectionState.Connected"/>; otherwise <see langword="null"/>.</param>
/// <param name="RemoteDirectory">the directory the underlying SFTP session opened its root browse
/// at, reported by the provider; otherwise <see langword="null"/>.</param>
public sealed record SshConnectionStatus(
    Guid ConnectionId,
    SshConnectionState State,
    DateTimeOffset Since,
    string? Message = null,
    Allalin.Core.ErrorReason? Reason = null,
    string? Server = null,
    string? RemoteDirectory = null)
{
    /// <summary>Gets a value indicating whether the session is connected.</summary>
    public bool IsConnected => State == SshConnectionState.Connected;

    /// <summary>Gets a value indicating whether a blocking connect or disconnect is in flight.</summary>
    public bool IsBusy => State is SshConnectionState.Connecting or SshConnectionState.Disconnecting;

    /// <summary>Gets a value indicating whether <b>Connect</b> is meaningful from this state.</summary>
    public bool CanConnect => State is SshConnectionState.Disconnected or SshConnectionState.Failed or SshConnectionState.Lost;
}
