using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// How an SFTP library failure is classified onto Allalin's portable vocabulary.
/// </summary>
/// <remarks>
/// SFTP failures come in two vocabularies: the protocol's status code (the
/// server answered and said what went wrong) and the transport's (the channel
/// is gone, or the server never answered). A failure that matches neither
/// maps to <see cref="ErrorReason.Unknown"/>.
/// </remarks>
public static class SftpErrorMapping
{
	/// <summary>
	/// How many <see cref="Exception.InnerException"/> links the walk follows
	/// before giving up.
	/// </summary>
	public const int ChainDepthLimit = 8;

	/// <summary>Which scope a failure belongs to, read along its exception chain.</summary>
	public static FailureScope ToFailureScope(Exception exception)
	{
		// The walk reads at most eight links, depths 0 through 7. A longer chain is judged only on
		// those.
		ArgumentNullException.ThrowIfNull(exception);
		Exception? current = exception;
		FailureScope? reading = null;
		for (var depth = 0; current is not null && depth < ChainDepthLimit; current = current.InnerException, depth++)
		{
			// The provider's own deadline expired.
			if (current is SftpOperationTimeoutException)
			{
				// This comes before IsTransportFailure because this exception is a
				// TimeoutException, which that check would also match.
				return FailureScope.Endpoint;
			}
			if (IsTransportFailure(current))
			{
				// The first match wins, so an outer transport failure decides the scope even when
				// an SftpException lies deeper.
				return FailureScope.Endpoint;
			}
			// A dropped channel is a connection-scope event; any other status
			// answers the operation that asked.
			if (current is SftpException sftp)
			{
				return LostTheConnection(sftp.StatusCode) ? FailureScope.Endpoint : FailureScope.Provider;
			}
			if (current is SshAuthenticationException)
			{
				return FailureScope.Provider;
			}
			// Remembered at the outermost depth, but the walk keeps reading on
			// in case a more specific failure lies deeper in the chain.
			if (current is SshConnectionException or SshOperationTimeoutException or ProxyException)
			{
				reading ??= FailureScope.Endpoint;
			}
		}
		// Unknown when nothing matched within the depth limit, including for a chain whose only
		// match lies past depth 7.
		return reading ?? FailureScope.Unknown;
	}

	/// <summary>
	/// Reads the chain the same way as ToFailureScope: the first specific match from the outside
	/// wins, and SSH-layer failures are only remembered.
	/// </summary>
	public static ErrorReason ToErrorReason(Exception exception)
	{
		ArgumentNullException.ThrowIfNull(exception);
		Exception? current = exception;
		ErrorReason? reading = null;
		for (var depth = 0; current is not null && depth < ChainDepthLimit; current = current.InnerException, depth++)
		{
			if (IsTransportFailure(current))
				return ErrorReason.NetworkFailure;
			if (current is SftpException sftp)
				return FromStatusCode(sftp.StatusCode);
			if (current is SshAuthenticationException)
				return ErrorReason.AuthFailure;
			// Connection, timeout and proxy failures of the SSH layer are
			// transient: the channel is gone or never answered. Remembered,
			// while the walk keeps looking for a more specific failure.
			if (current is SshConnectionException or SshOperationTimeoutException or ProxyException)
				reading ??= ErrorReason.NetworkFailure;
		}
		return reading ?? ErrorReason.Unknown;
	}

	/// <summary>
	/// The protocol's status code, read as a failure.
	/// </summary>
	private static ErrorReason FromStatusCode(StatusCode statusCode) => statusCode switch
	{
		StatusCode.NoSuchFile => ErrorReason.NotFound,
		StatusCode.PermissionDenied => ErrorReason.PermissionDenied,
		StatusCode.NoConnection or StatusCode.ConnectionLost => ErrorReason.NetworkFailure,
		_ => ErrorReason.Unknown
	};

	/// <summary>
	/// A status that says the channel is gone rather than the operation: no
	/// connection, or a connection lost under the request.
	/// </summary>
	private static bool LostTheConnection(StatusCode statusCode) =>
		statusCode is StatusCode.NoConnection or StatusCode.ConnectionLost;

	/// <summary>
	/// OperationCanceledException covers TaskCanceledException too, so a cancelled wait is classed
	/// here as transport.
	/// </summary>
	private static bool IsTransportFailure(Exception exception) =>
		exception is SocketException
			or TimeoutException
			or OperationCanceledException
			or AuthenticationException
			or IOException;
}
