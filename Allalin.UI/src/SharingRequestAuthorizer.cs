using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>Decides, from the user's sharing permissions, which paired devices may use this Allalin.</summary>
/// <remarks>
/// Server's interface and <c>SharingAuthorizer</c> do not reference each other: the UI connects them, so this
/// class is what carries a request down to <see cref="SharingAuthorizer"/> and what turns its answer back.
/// </remarks>
public sealed class SharingRequestAuthorizer : IDeviceRequestAuthorizer
{
	private readonly SharingAuthorizer _authorizer;
	private readonly ILogger<SharingRequestAuthorizer> _logger;

	/// <summary>Uses the given authorizer to check requests from paired devices.</summary>
	public SharingRequestAuthorizer(SharingAuthorizer authorizer, ILogger<SharingRequestAuthorizer> logger)
	{
		ArgumentNullException.ThrowIfNull(authorizer);
		ArgumentNullException.ThrowIfNull(logger);
		this._authorizer = authorizer;
		this._logger = logger;
	}

	/// <summary>Whether the paired device may carry out this request.</summary>
	public async ValueTask<bool> AuthorizeAsync(DeviceRequest request, CancellationToken cancellationToken)
	{
		// A null request throws; every other input ends in a yes or no rather than an exception.
		ArgumentNullException.ThrowIfNull(request);

		// The invitation operations are answered here by shape alone: a well-formed body is
		// enough, and the sharing authorizer is never asked about them.
		if (request.Operation == "storage.connections")
		{
			// Listing connections takes no arguments, so a request that carries any body is
			// refused.
			return request.Body.IsEmpty;
		}

		if (request.Operation == "sharing.invite")
		{
			return Allalin.Core.SharingInvitationProtocol.TryDecodeInvitation(request.Body.Span, out _);
		}

		if (request.Operation == "sharing.withdraw")
		{
			return Allalin.Core.SharingInvitationProtocol.TryDecodeWithdrawal(request.Body.Span, out _);
		}

		if (request.Operation == "sharing.respond")
		{
			return Allalin.Core.SharingInvitationProtocol.TryDecodeResponse(request.Body.Span, out _);
		}

		// Anything that does not decode as a sharing operation is refused before the device's
		// permissions are looked up.
		if (!SharingRequestCodec.TryDecode(request.Operation, request.Body, out var access, out _))
		{
			_logger.LogInformation("Refused a request from a paired device that is not a recognised sharing operation");
			return false;
		}

		// The peer is rebuilt from the device id and pairing time, so the authorizer sees the same
		// pairing the request arrived under.
		var peer = new SharingPeer(request.Peer.DeviceId, request.Peer.PairedAt);
		var allowed = await this._authorizer.IsAllowedAsync(peer, access, cancellationToken).ConfigureAwait(false);

		if (!allowed)
		{
			// Only the operation name is logged, never the path or body of the request.
			_logger.LogInformation(
				"Refused a paired device's {Operation} request: its sharing permissions do not allow it",
				access.Operation);
		}

		return allowed;
	}
}
