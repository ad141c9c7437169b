/*
 * Defines the link to a paired device: a reachability check, and a send of a named operation with
 * a body that is answered in bytes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Allalin.UI;

/// <summary>Carries sharing invitations to a paired device.</summary>
public interface ISharingInvitationTransport
{
    Task<bool> IsReachableAsync(Guid deviceId, CancellationToken cancellationToken = default);
    Task<byte[]> SendAsync(Guid deviceId, string operation, ReadOnlyMemory<byte> body, CancellationToken cancellationToken = default);
}
