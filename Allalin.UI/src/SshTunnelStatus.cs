using Allalin.Providers;

namespace Allalin.UI;

/// <summary>
/// What the user needs to know about one Connection's SSH tunnel.
/// </summary>
public sealed record SshTunnelStatus(
	Guid TunnelId,
	SshTunnelState State,
	DateTimeOffset Since,
	string? Message = null,
	SshForwardFailure? Failure = null,
	string? Server = null,
	DateTimeOffset? ActiveSince = null)
{
	/// <summary>A starting or running tunnel — the host app should look after it.</summary>
	public bool IsRunning => State is SshTunnelState.Starting or SshTunnelState.Active or SshTunnelState.Reconnecting;

	/// <summary>A state a Connection is busy dialling through, in either direction.</summary>
	public bool IsBusy => State is SshTunnelState.Starting or SshTunnelState.Reconnecting or SshTunnelState.Stopping;

	/// <summary>Whether the user may start the Tunnel now.</summary>
	public bool CanStart => State is SshTunnelState.Stopped or SshTunnelState.Failed;

	/// <summary>
	/// True when the last attempt failed because <c>SshForwardFailure.PortInUse</c> — the
	/// only failure the user can fix by changing the Tunnel's local port.
	/// </summary>
	public bool IsPortConflict => State == SshTunnelState.Failed
		&& Failure == SshForwardFailure.PortInUse;
}
