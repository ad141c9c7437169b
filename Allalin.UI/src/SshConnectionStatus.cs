namespace Allalin.UI;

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
    public bool CanConnect => State is SshConnectionState.Disconnected or SshConnectionState.Failed or SshConnectionState.ConnectionLost;
}
