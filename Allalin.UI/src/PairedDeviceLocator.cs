using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Allalin.Core;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>Opens Allalin's Ends to paired Machines: the one place that connects the LAN discovery of the
/// Machines on this Network to the paired-session layer and, with it, the Owner-end dispatch surface.
///
/// A Consumed Connection names the Owner *Device*, with no address; LAN discovery
/// names both, addressing each on its own line, through the same mDNS result. So finding an Owner is
/// finding a nearby Device whose (compatible) identity record carries the Owner's id -- a value the
/// paired-session layer needs and that record is the only carrier of.
///
/// Prefer the paired-session layer's own cached Session when no attempt is needed. After a failed reuse or timeout, try
/// another advertisement claiming the same paired and compatible Owner through a fresh identity-authenticated Session
/// before reporting the Machine unreachable; this covers a restarted Device leaving a stale address in the same mDNS cache.</summary>
public sealed class PairedDeviceLocator : ISharingInvitationTransport
{
    /// <summary>A candidate advertisement may fail an attempt, but must not hold the locator indefinitely;
    /// the next candidate, or a fresh discovery later, gets a fair chance.</summary>
    public static readonly TimeSpan DefaultAttemptTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Snapshot source, re-read on every locate so each attempt sees the latest discovery sweep
    /// rather than a list captured at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<NearbyEndpoints>> _nearby;
    private readonly Func<Guid, IReadOnlyList<IPEndPoint>, CancellationToken, Task> _open;
    private readonly Func<Guid, IReadOnlyList<IPEndPoint>, string, ReadOnlyMemory<byte>, CancellationToken, Task<byte[]>> _send;
    private readonly Func<DeviceSharingService>? _sharing;
    private readonly TimeSpan _attemptTimeout;

    // Which paired Device each Network identity was last proven authentic to. Discovery identity is deliberately
    // not authentication, but the attempt that follows is: a successful Owner handshake here proves the opaque id
    // belongs to the paired Device, without retaining address data as a substitute credential.
    private readonly ConcurrentDictionary<string, Guid> _knownDevices = new(StringComparer.Ordinal);

    /// <summary>
    /// Only this constructor sets _sharing; a locator built through the internal one has no session
    /// service, so ClientForOwnerAsync always returns null for it.
    /// </summary>
    public PairedDeviceLocator(Func<DeviceSharingService> sharing, Func<LanDiscovery> discovery)
        : this(
            () => NearbyOf(discovery()),
            (deviceId, endpoints, cancellationToken) => sharing().GetSessionAsync(deviceId, endpoints, cancellationToken),
            (deviceId, endpoints, operation, body, cancellationToken) =>
                sharing().SendAsync(deviceId, endpoints, operation, body, cancellationToken: cancellationToken))
        => _sharing = sharing;

    internal PairedDeviceLocator(
        Func<IReadOnlyList<NearbyEndpoints>> nearby,
        Func<Guid, IReadOnlyList<IPEndPoint>, CancellationToken, Task> open,
        Func<Guid, IReadOnlyList<IPEndPoint>, string, ReadOnlyMemory<byte>, CancellationToken, Task<byte[]>> send,
        TimeSpan? attemptTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(nearby);
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(send);
        _nearby = nearby;
        _open = open;
        _send = send;
        // A null timeout falls back to DefaultAttemptTimeout, five seconds per candidate.
        _attemptTimeout = attemptTimeout ?? DefaultAttemptTimeout;
    }

    public async Task<IReadOnlyList<IPEndPoint>?> LocateAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        if (deviceId == Guid.Empty)
        {
            return null; // a Machine the broker never registered
        }
        // A Network identity already proven to belong to another Device is skipped, and identities
        // proven for this Device are tried before unproven ones. With three advertisements where
        // one is known to be this Device, that one is attempted first and the others follow in
        // discovery order.
        foreach (var candidate in _nearby()
            .Where(candidate => !_knownDevices.TryGetValue(candidate.LanId, out var known) || known == deviceId)
            .OrderBy(candidate => _knownDevices.ContainsKey(candidate.LanId) ? 0 : 1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Linked so the caller's cancellation still stops the attempt, while the timeout
            // cancels only this candidate.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attempt.CancelAfter(_attemptTimeout);
            try
            {
                await _open(deviceId, candidate.Endpoints, attempt.Token).ConfigureAwait(false);
                // Recorded only after the open succeeded, so a mapping always reflects a completed
                // handshake.
                _knownDevices[candidate.LanId] = deviceId;
                return candidate.Endpoints; // the handshake itself proved this address is the right Device
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the per-attempt timeout reaches here; a caller cancellation fails the
                // filter and propagates out of the locate.
                continue; // this candidate was too slow to prove it: try the next, not the whole locate
            }
            catch (Exception exception) when (exception is DeviceLinkException or DeviceSessionException or SocketException or IOException)
            {
                // A Network identity can remain cached after its device restarts, changes address, or no longer owns the claim.
                if (_knownDevices.TryGetValue(candidate.LanId, out var knownDevice) && knownDevice == deviceId)
                {
                    // The pair-matching removal leaves the entry alone if another thread has since
                    // mapped this identity to a different Device.
                    _knownDevices.TryRemove(new(candidate.LanId, deviceId));
                }
                continue; // this Network identity was speaking on a no-longer-current address (or neither): try the next, not the whole locate
            }
        }
        // Also reached when discovery lists nothing, or every candidate is proven to be another
        // Device or failed.
        return null;
    }

    public async Task<bool> IsReachableAsync(Guid deviceId, CancellationToken cancellationToken = default)
        => await LocateAsync(deviceId, cancellationToken).ConfigureAwait(false) is not null;

    public async Task<byte[]> SendAsync(Guid deviceId, string operation, ReadOnlyMemory<byte> body, CancellationToken cancellationToken = default)
    {
        // Unreachable is reported as a link failure rather than a null result, so a send never
        // proceeds without addresses.
        var addresses = await LocateAsync(deviceId, cancellationToken).ConfigureAwait(false)
            ?? throw new DeviceLinkException(DeviceLinkFailure.Unreachable);
        // The caller's token is passed unchanged; the per-attempt timeout applies only to
        // locating, not to the send itself.
        return await _send(deviceId, addresses, operation, body, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Locate the Device and open the session a Consumed Connection runs on -- null when it is not
    /// reachable right now (or this locator was given no session service), so the Connection says so rather
    /// than hanging.</summary>
    public async Task<SharedConnectionClient?> ClientForOwnerAsync(Guid ownerDeviceId, CancellationToken cancellationToken = default)
    {
        if (_sharing is null)
        {
            return null;
        }
        var endpoints = await LocateAsync(ownerDeviceId, cancellationToken).ConfigureAwait(false);
        // The session service is resolved again here rather than cached, matching how the
        // constructor's delegates resolve it per call.
        return endpoints is null ? null : ConnectionBrokerService.ClientFor(_sharing(), ownerDeviceId, endpoints);
    }

    /// <summary>Project the latest discovery sweep into the endpoint locator's input.</summary>
    private static IReadOnlyList<NearbyEndpoints> NearbyOf(LanDiscovery? discovery)
        => discovery is null
            ? []
            : [.. discovery.Devices
                .Where(device => device.IsCompatible && device.Addresses.Count > 0)
                .Select(device => new NearbyEndpoints(device.Id, [.. device.Addresses.Select(address => new IPEndPoint(address, device.Port))]))];
}
