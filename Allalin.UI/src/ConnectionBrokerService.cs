using System.Net;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>
///     Opens other paired devices' access to this device's Connections over the paired link between them.
/// </summary>
/// <remarks>
///     Constructing it never touches the link: <see cref="Attach" /> does, once the sharing service is up.
/// </remarks>
public sealed class ConnectionBrokerService : IDisposable, IAsyncDisposable
{
    private readonly ConnectionBroker _broker;
    private readonly TrustedDeviceStore _trusted;
    private readonly CredentialReadiness _credentials;
    private readonly ILogger<ConnectionBrokerService> _logger;
    private readonly ISharingGrantChanges? _grantChanges;
    private readonly SharedConnectionAccessRepository? _accessLog;

    // Set once by Attach.
    private DeviceSharingService? _sharing;
    /// <summary>
    /// Held as ints so that Interlocked.Exchange can make Attach and Dispose each take effect only
    /// once.
    /// </summary>
    private int _attached;
    private int _disposed;

    public ConnectionBrokerService(
        ConnectionBroker broker,
        TrustedDeviceStore trusted,
        ILogger<ConnectionBrokerService> logger,
        CredentialReadiness? credentials = null,
        ISharingGrantChanges? grantChanges = null,
        SharedConnectionAccessRepository? accessLog = null)
    {
        ArgumentNullException.ThrowIfNull(broker);
        ArgumentNullException.ThrowIfNull(trusted);
        ArgumentNullException.ThrowIfNull(logger);

        _broker = broker;
        _trusted = trusted;
        _logger = logger;
        _credentials = credentials ?? CredentialReadiness.AlwaysReady;
        _grantChanges = grantChanges;
        _accessLog = accessLog;
    }

    /// <summary>
    ///     Every session a paired device currently has open on one of this device's Connections.
    /// </summary>
    public IReadOnlyList<SharedConnectionSessionInfo> OpenSessions => _broker.Sessions;

    /// <summary>
    ///     The client a paired device's Connections are asked through, carried over the link to that device.
    /// </summary>
    public static SharedConnectionClient ClientFor(
        DeviceSharingService sharing,
        Guid deviceId,
        IReadOnlyList<IPEndPoint> endpoints)
    {
        ArgumentNullException.ThrowIfNull(sharing);
        ArgumentNullException.ThrowIfNull(endpoints);

        return new SharedConnectionClient(
            (operation, body, linkCancellationToken) =>
                sharing.SendAsync(deviceId, endpoints, operation, body, null, linkCancellationToken),
            HealthShownBy);
    }

    /// <summary>
    ///     The health a failed call asks to be shown with, or <see langword="null" /> for a failure that says nothing
    ///     about the other device's health.
    /// </summary>
    public static SharedConnectionHealth? HealthShownBy(Exception failure)
    {
        // A request the other device refused asks for review. A lost pairing means access is
        // revoked. Any other session failure, and any link failure, shows the device as
        // unreachable.
        if (failure is DeviceSessionException session)
            return session.Failure switch
            {
                DeviceSessionFailure.Rejected
                    => SharedConnectionHealth.NeedsReview,
                DeviceSessionFailure.NotTrusted
                    => SharedConnectionHealth.Revoked,
                _ => SharedConnectionHealth.Unavailable,
            };

        // Any other exception says nothing about the device's health, so null is returned and the
        // health stays as it was.
        return failure is DeviceLinkException ? SharedConnectionHealth.Unavailable : null;
    }

    /// <summary>
    ///     Puts this device's <see cref="ConnectionBroker" /> on the sharing service.
    /// </summary>
    public void Attach(DeviceSharingService sharing)
    {
        ArgumentNullException.ThrowIfNull(sharing);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // A second Attach would register the operation handlers twice and double every
        // subscription.
        if (Interlocked.Exchange(ref _attached, 1) != 0)
            throw new InvalidOperationException("The connection broker is already attached to a sharing service.");

        foreach (var operation in ConnectionBroker.OperationNames)
            sharing.Register(operation, HandleAsync);
        // This is set after the handlers are registered, so Detach unhooks IncomingSessionsEnded
        // only when Attach got this far.
        _sharing = sharing;

        _broker.OperationFailed += OnOperationFailed;
        _broker.SessionStarted += OnSessionStarted;
        _broker.SessionEnded += OnSessionEnded;
        _broker.SessionHealthChanged += OnSessionHealthChanged;
        _trusted.Removed += OnDeviceRemoved;
        _credentials.BecameLocked += OnCredentialsLocked;
        sharing.IncomingSessionsEnded += OnDeviceDisconnected;
        if (_grantChanges is not null)
            _grantChanges.GrantsChanged += OnGrantsChanged;
    }

    /// <summary>
    ///     Detaches from the link and starts closing every session still open, without waiting for it.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        Detach();
        // ShutDownAsync is not awaited here, so the sessions may still be closing after Dispose
        // returns. DisposeAsync is the way to wait for them.
        _ = _broker.ShutDownAsync();
    }

    /// <summary>
    ///     Detaches from the link and closes every session still open.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        Detach();
        await _broker.ShutDownAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Removing a handler that was never added has no effect, so Detach also works when Attach
    /// never ran.
    /// </summary>
    private void Detach()
    {
        _broker.OperationFailed -= OnOperationFailed;
        _broker.SessionStarted -= OnSessionStarted;
        _broker.SessionEnded -= OnSessionEnded;
        _broker.SessionHealthChanged -= OnSessionHealthChanged;
        _trusted.Removed -= OnDeviceRemoved;
        _credentials.BecameLocked -= OnCredentialsLocked;

        var sharing = _sharing;
        if (sharing is not null)
        {
            sharing.IncomingSessionsEnded -= OnDeviceDisconnected;
        }

        if (_grantChanges is not null)
            _grantChanges.GrantsChanged -= OnGrantsChanged;
    }

    private async Task<ReadOnlyMemory<byte>> HandleAsync(
        DeviceRequest request,
        CancellationToken cancellationToken)
    {
        var peer = new SharingPeer(request.Peer.DeviceId, request.Peer.PairedAt);
        try
        {
            return await _broker.HandleAsync(peer, request.Operation, request.Body, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (SharingAccessDeniedException)
        {
            // Logged here — where the operation name is known — once; the denial goes back to the paired device as
            // nothing worse than a denial, with neither the share that was withdrawn nor why it was.
            _logger.LogInformation(
                "Refused a paired device's {Operation} request: its sharing permissions do not allow it",
                request.Operation);
            // A rejection is sent instead of the denial, so the paired device learns nothing about
            // which share was withdrawn.
            throw new DeviceRequestRejectedException();
        }
    }

    private void OnOperationFailed(object? sender, Exception failure)
        => _logger.LogDebug(failure,
            "A storage operation a paired device asked for failed on this device");

    private void OnDeviceRemoved(object? sender, Guid deviceId)
        => _broker.ForgetDevice(deviceId);

    /// <summary>
    /// Once credentials lock, every session is dropped, for every device.
    /// </summary>
    private void OnCredentialsLocked(object? sender, EventArgs args)
        => _broker.ForgetAll();

    private void OnDeviceDisconnected(object? sender, Guid deviceId)
        => _broker.DeviceDisconnected(deviceId);

    private void OnGrantsChanged(object? sender, Guid deviceId)
    {
        // Fire-and-forget: a failure here is not a failure to change permissions.
        _ = Task.Run(async () =>
        {
            try
            {
                await _broker.ReviewAccessAsync(deviceId).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "A paired device's open sessions could not be checked against its changed sharing permissions; "
                    + "they are checked again shortly");
            }
        });
    }

    private void OnSessionStarted(object? sender, SharedConnectionSessionInfo session)
    {
        _logger.LogDebug(
            "A paired device opened a session on a shared Connection");

        RecordAccess(session, session.OpenedAt);
    }

    private void OnSessionEnded(object? sender, SharedConnectionSessionEnded ended)
    {
        _logger.LogInformation(
            "A paired device's session on a shared Connection ended: {Reason}", ended.Reason);

        // A session that was replaced is not recorded here, because its replacement records the
        // access when it starts.
        if (ended.Reason != SharedConnectionSessionEnd.Replaced)
            RecordAccess(ended.Session, ended.Session.LastActivityAt);
    }

    private void RecordAccess(SharedConnectionSessionInfo session, DateTimeOffset accessedAt)
    {
        if (_accessLog is null)
            return;

        // Fire-and-forget: a session changes state from calls that must not wait on the database.
        _ = Task.Run(async () =>
        {
            try
            {
                await _accessLog.RecordAsync(session.Peer, session.ConnectionId, accessedAt)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception,
                    "When a paired device last used a shared Connection could not be recorded");
            }
        });
    }

    private void OnSessionHealthChanged(object? sender, SharedConnectionSessionInfo session)
        => _logger.LogInformation("A shared Connection a paired device is using is now {Health}",
            session.Health);
}
