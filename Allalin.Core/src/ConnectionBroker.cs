/*
 * Answers paired devices' requests against this device's shared Connections and keeps the state
 * that lasts between those requests. HandleAsync decodes a request and has SharingAuthorizer check
 * it. It admits the request into a session through SharedConnectionSessionTable, and RunAsync
 * dispatches it to an operation that runs on a provider leased from ITransferProviderSource. The
 * call is then released with a success flag that feeds the session's health. Listings, downloads
 * and uploads stay in BrokerHandleTable between requests; later requests take their handle by id
 * and either hand it back or remove and dispose it. A timer-driven Sweep and the ForgetDevice,
 * ForgetAll, ReviewAccessAsync and ShutDownAsync methods end sessions, and Report closes the
 * handles of those sessions and raises SessionEnded.
 */
using System.Buffers;

namespace Allalin.Core;

/// <summary>
/// Serves this device's shared Connections to paired devices: each request is checked against the
/// peer's grants, admitted into that peer's session on the Connection, and run on a provider lent by
/// this device, so the Connection's credentials never leave it.
/// </summary>
/// <remarks>
/// Listings, downloads and uploads span several requests; they stay open as handles the broker
/// issued, which end with their session, when idle too long, or when the peer closes them.
/// </remarks>
public sealed class ConnectionBroker
{
    private readonly SharingAuthorizer _authorizer;
    private readonly ITransferProviderSource _providers;
    private readonly IBrokeredConnectionCatalog _catalog;
    private readonly ConnectionBrokerOptions _options;
    private readonly TimeProvider _clock;
    private readonly SharedConnectionSessionTable _sessions;
    private readonly BrokerHandleTable _handles;
    /// <summary>
    /// Fires Sweep once every SweepPeriod, starting one period after construction, until
    /// ShutDownAsync disposes it.
    /// </summary>
    private readonly ITimer _sweep;
    /// <summary>
    /// When Sweep last started an access review; it starts at construction time, so the first
    /// periodic review comes one AccessRecheckInterval later.
    /// </summary>
    private DateTimeOffset _lastAccessReview;
    /// <summary>
    /// Zero until ShutDownAsync swaps in 1, which lets only the first shutdown call proceed.
    /// </summary>
    private int _shutDown;

    public ConnectionBroker(
        SharingAuthorizer authorizer,
        ITransferProviderSource providers,
        IBrokeredConnectionCatalog catalog,
        ConnectionBrokerOptions? options = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(authorizer);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(catalog);
        _authorizer = authorizer;
        _providers = providers;
        _catalog = catalog;
        _options = options ?? new ConnectionBrokerOptions();
        // Options are validated before the session and handle tables are built from them, so
        // neither table sees invalid limits.
        _options.Validate();
        _clock = timeProvider ?? TimeProvider.System;
        _sessions = new SharedConnectionSessionTable(_options);
        _handles = new BrokerHandleTable(_options);
        _lastAccessReview = _clock.GetUtcNow();
        // The timer is created last, so every field Sweep reads is already assigned when it first
        // fires.
        _sweep = _clock.CreateTimer(_ => Sweep(), null, _options.SweepPeriod, _options.SweepPeriod);
    }

    /// <summary>The operations the broker answers, each to be registered on the paired link.</summary>
    public static IReadOnlyList<string> OperationNames => ConnectionBrokerProtocol.OperationNames;

    /// <summary>A storage operation failed on this device; the peer was told only its status.</summary>
    public event EventHandler<Exception>? OperationFailed;

    /// <summary>
    /// Raised from HandleAsync for each session that admitting a request opened.
    /// </summary>
    public event EventHandler<SharedConnectionSessionInfo>? SessionStarted;

    /// <summary>
    /// Raised by Report, after the ended session's handles have been removed from the table.
    /// </summary>
    public event EventHandler<SharedConnectionSessionEnded>? SessionEnded;

    /// <summary>
    /// Raised after a call is released when the session table reports that the release changed the
    /// session's health.
    /// </summary>
    public event EventHandler<SharedConnectionSessionInfo>? SessionHealthChanged;

    /// <summary>Every session a paired device has open on one of this device's Connections.</summary>
    public IReadOnlyList<SharedConnectionSessionInfo> Sessions => [.. _sessions.Snapshot().Select(InfoOf)];

    /// <summary>
    /// Answers one request from <paramref name="peer"/>. Throws <see cref="SharingAccessDeniedException"/>
    /// when its grants do not allow it; every other outcome is a reply that starts with its status.
    /// </summary>
    public async Task<ReadOnlyMemory<byte>> HandleAsync(
        SharingPeer peer,
        string operation,
        ReadOnlyMemory<byte> body,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Listing the shared Connections names no Connection, so it skips request decoding, the
        // authorizer's request check and session admission; it only accepts an empty body.
        if (operation == ConnectionBrokerProtocol.ListConnections)
        {
            return body.IsEmpty
                ? await ListConnectionsAsync(peer, cancellationToken).ConfigureAwait(false)
                : ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.InvalidRequest);
        }

        // An undecodable request is answered before the authorizer is consulted, so it can neither
        // be denied nor counted against a session.
        if (!SharingRequestCodec.TryDecode(operation, body, out var request, out var payload))
            return ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.InvalidRequest);

        // A denial throws out of HandleAsync to the caller rather than becoming a status byte; the
        // catch below deliberately lets SharingAccessDeniedException through.
        await _authorizer.EnsureAllowedAsync(peer, request!, cancellationToken).ConfigureAwait(false);
        var permissions = await _authorizer.PermissionsAsync(peer, request!.ConnectionId, cancellationToken)
            .ConfigureAwait(false);
        // Permissions on a second Connection are fetched only when the request names one;
        // otherwise None is passed to admission.
        var targetPermissions = request.TargetConnectionId is { } target
            ? await _authorizer.PermissionsAsync(peer, target, cancellationToken).ConfigureAwait(false)
            : SharingPermissions.None;

        var ended = new List<SharedConnectionSession>();
        var started = new List<SharedConnectionSession>();
        // TryAdmit fills the ended and started lists whether or not it admits the request, so both
        // are reported before the admission result is checked.
        var admission = _sessions.TryAdmit(peer, request.ConnectionId, permissions, request.TargetConnectionId,
            targetPermissions, _clock.GetUtcNow(), cancellationToken, ended, started, out var call);
        Report(ended);
        foreach (var session in started)
            SessionStarted?.Invoke(this, InfoOf(session));
        // Any refusal other than Busy is answered as ShuttingDown.
        if (admission != SessionAdmission.Admitted)
        {
            return ConnectionBrokerProtocol.StatusOnly(admission == SessionAdmission.Busy
                ? ConnectionBrokerStatus.Busy
                : ConnectionBrokerStatus.ShuttingDown);
        }

        byte[] reply;
        // Three catches handle failures. Cancellation caused by the call's session ending answers
        // with the reason that session ended. Cancellation by the caller's own token releases the
        // call with no health verdict and rethrows. Any other failure, including cancellation that
        // neither filter matches, becomes a status through StatusFor, which may raise
        // OperationFailed.
        try
        {
            reply = await RunAsync(operation, peer, request, payload, call!).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (call!.EndedBy is { } reason)
        {
            reply = ConnectionBrokerProtocol.StatusOnly(StatusFor(reason));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _sessions.Release(call!, null, _clock.GetUtcNow());
            throw;
        }
        catch (Exception failure) when (failure is not SharingAccessDeniedException)
        {
            reply = ConnectionBrokerProtocol.StatusOnly(StatusFor(failure));
        }

        // Only what says something about the storage counts towards the session's health.
        bool? succeeded = (ConnectionBrokerStatus)reply[0] switch
        {
            ConnectionBrokerStatus.Ok => true,
            ConnectionBrokerStatus.Unavailable or ConnectionBrokerStatus.Failed => false,
            _ => null,
        };
        // Example: an Ok reply counts as a success and Failed counts as a failure, while
        // InvalidRequest, NotFound or TooManyOpen pass null and leave the health unchanged.
        if (_sessions.Release(call!, succeeded, _clock.GetUtcNow()))
            SessionHealthChanged?.Invoke(this, InfoOf(call!.Session));
        return reply;
    }

    /// <summary>Ends every session and handle of a device that is no longer paired.</summary>
    public void ForgetDevice(Guid deviceId)
    {
        // The predicate returns an end reason for sessions to close and null for those to keep;
        // here only the device's own sessions get Revoked.
        Report(_sessions.EndWhere(session => session.Peer.DeviceId == deviceId
            ? SharedConnectionSessionEnd.Revoked
            : null));
        // Handles are also removed by device, which covers handles whose session is not among
        // those just ended.
        Dispose(_handles.RemoveDevice(deviceId));
    }

    /// <summary>Ends every session and handle, for every device.</summary>
    public void ForgetAll()
    {
        // Every session ends as Revoked, unlike ShutDownAsync, which uses ShuttingDown.
        Report(_sessions.EndWhere(_ => SharedConnectionSessionEnd.Revoked));
        Dispose(_handles.RemoveAll());
    }

    /// <summary>The link to a device broke; its sessions end once it stays broken past the grace period.</summary>
    public void DeviceDisconnected(Guid deviceId) => _sessions.MarkDisconnected(deviceId, _clock.GetUtcNow());

    /// <summary>Ends the sessions of <paramref name="deviceId"/> that its grants no longer cover.</summary>
    public async Task ReviewAccessAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        // Works on a snapshot, so sessions may end while the authorizer is awaited; EndIfStillOpen
        // then leaves an already-ended session alone instead of ending it twice.
        foreach (var session in _sessions.Snapshot().Where(session => session.Peer.DeviceId == deviceId))
        {
            var permissions = await _authorizer.PermissionsAsync(session.Peer, session.ConnectionId, cancellationToken)
                .ConfigureAwait(false);
            // A session stays open only while the current grants still cover every permission it
            // was opened with.
            if (!permissions.Grants(session.Permissions))
                Report(_sessions.EndIfStillOpen(session, SharedConnectionSessionEnd.Revoked));
        }
    }

    /// <summary>Takes no more requests, waits a little for those running, then ends every session.</summary>
    public async Task ShutDownAsync()
    {
        // Only the first caller gets 0 back; any later call returns at once, even while the first
        // is still draining.
        if (Interlocked.Exchange(ref _shutDown, 1) != 0)
            return;

        // The sweep timer is stopped first, so Sweep cannot end sessions or review access while
        // shutdown is in progress.
        await _sweep.DisposeAsync().ConfigureAwait(false);
        try
        {
            // WaitAsync bounds the drain by ShutdownDrainTimeout and throws TimeoutException when
            // it runs out; the sessions are ended in either case.
            await _sessions.ShutDownAsync().WaitAsync(_options.ShutdownDrainTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The calls still running are cancelled as their sessions end below.
        }

        // Sessions end as ShuttingDown so that peers asking about their handles afterwards get the
        // ShuttingDown status rather than SessionEnded.
        Report(_sessions.EndWhere(_ => SharedConnectionSessionEnd.ShuttingDown));
        Dispose(_handles.RemoveAll());
    }

    private async Task<byte[]> ListConnectionsAsync(SharingPeer peer, CancellationToken cancellationToken)
    {
        // The result maps each shared Connection id to the peer's permissions on it; the catalog
        // is not asked when nothing is shared.
        var shared = await _authorizer.SharedConnectionsAsync(peer, cancellationToken).ConfigureAwait(false);
        var described = shared.Count == 0
            ? []
            : await _catalog.DescribeAsync([.. shared.Keys], cancellationToken).ConfigureAwait(false);
        // The default writer leads with the Ok status byte, which HandleAsync reads back as
        // reply[0].
        var writer = new BrokerWriter();
        // Each entry that follows is the Connection id, its name, the provider type and the peer's
        // permissions, the last two as Int32; the count is of what the catalog described.
        writer.WriteInt32(described.Count);
        foreach (var connection in described)
        {
            writer.WriteGuid(connection.ConnectionId);
            writer.WriteString(connection.Name);
            writer.WriteInt32((int)connection.ProviderType);
            writer.WriteInt32((int)shared[connection.ConnectionId]);
        }

        return writer.ToArray();
    }

    private Task<byte[]> RunAsync(
        string operation,
        SharingPeer peer,
        SharingAccessRequest request,
        ReadOnlyMemory<byte> payload,
        BrokerCall call)
    {
        // RunAsync is not async, so all parsing of the payload span finishes here, before anything
        // is awaited. A malformed payload throws from inside HandleAsync's try, where it becomes a
        // status.
        var reader = new BrokerReader(payload.Span);
        switch (operation)
        {
            case ConnectionBrokerProtocol.Browse:
            {
                var path = reader.ReadPath();
                // EnsureEnd after the last field means a payload with trailing bytes is refused as
                // well as a short one.
                reader.EnsureEnd();
                return BrowseAsync(peer, request, path, call);
            }
            case ConnectionBrokerProtocol.BrowseNext:
            {
                var handleId = reader.ReadGuid();
                reader.EnsureEnd();
                return BrowseNextAsync(peer, request, handleId, call);
            }
            case ConnectionBrokerProtocol.Close:
            {
                var handleId = reader.ReadGuid();
                reader.EnsureEnd();
                return CloseAsync(peer, request, handleId);
            }
            case ConnectionBrokerProtocol.Details:
            {
                var path = reader.ReadPath();
                reader.EnsureEnd();
                return OnProviderAsync(request, call, async provider =>
                {
                    var metadata = await provider.GetMetadataAsync(path, call.Token).ConfigureAwait(false);
                    return Reply(writer => writer.WriteItem(OnTheWire(metadata.ToStorageItem())));
                });
            }
            case ConnectionBrokerProtocol.Download:
            {
                var path = reader.ReadPath();
                var offset = reader.ReadInt64();
                reader.EnsureEnd();
                // A negative offset is refused before a provider is leased; zero starts the
                // download at the beginning.
                return offset < 0
                    ? Task.FromResult(ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.InvalidRequest))
                    : OpenAsync(request, call, lease => new DownloadHandle(peer, request, lease, path, offset)
                        { SessionId = call.Session.Id, CloseTimeout = _options.HandleCloseTimeout });
            }
            case ConnectionBrokerProtocol.DownloadRead:
            {
                var handleId = reader.ReadGuid();
                var most = reader.ReadInt32();
                reader.EnsureEnd();
                // A read asks for between 1 and MaximumChunkBytes bytes; zero, negative or
                // oversized counts are refused without touching the handle.
                return most is < 1 or > ConnectionBrokerProtocol.MaximumChunkBytes
                    ? Task.FromResult(ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.InvalidRequest))
                    : DownloadReadAsync(peer, request, handleId, most, call);
            }
            case ConnectionBrokerProtocol.Upload:
            {
                var path = reader.ReadPath();
                var length = reader.ReadInt64();
                reader.EnsureEnd();
                // A negative length is refused; zero is accepted and declares an upload that
                // UploadComplete can finish without any writes.
                return length < 0
                    ? Task.FromResult(ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.InvalidRequest))
                    : OpenAsync(request, call, lease => new UploadHandle(peer, request, lease, path, length)
                        { SessionId = call.Session.Id, CloseTimeout = _options.HandleCloseTimeout });
            }
            case ConnectionBrokerProtocol.UploadWrite:
            {
                var handleId = reader.ReadGuid();
                // ReadRest takes every remaining byte, so no EnsureEnd follows.
                var chunk = reader.ReadRest();
                // The chunk is passed on as the matching tail of payload memory, because the
                // reader's span cannot be kept across awaits. Example: a 16-byte handle id
                // followed by 100 bytes gives payload[(116 - 100)..], the last 100 bytes.
                return chunk.Length > ConnectionBrokerProtocol.MaximumChunkBytes
                    ? Task.FromResult(ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.InvalidRequest))
                    : UploadWriteAsync(peer, request, handleId, payload[(payload.Length - chunk.Length)..], call);
            }
            case ConnectionBrokerProtocol.UploadComplete:
            {
                var handleId = reader.ReadGuid();
                reader.EnsureEnd();
                return UploadCompleteAsync(peer, request, handleId, call);
            }
            case ConnectionBrokerProtocol.CreateFolder:
            {
                var path = reader.ReadPath();
                reader.EnsureEnd();
                return OnProviderAsync(request, call, async provider =>
                {
                    var created = await provider.CreateFolderAsync(path, call.Token).ConfigureAwait(false);
                    return created.Outcome switch
                    {
                        FolderCreationOutcome.Created => Ok(),
                        FolderCreationOutcome.AlreadyExists => ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.AlreadyExists),
                        _ => ConnectionBrokerProtocol.StatusOnly(StatusFor(created.Reason)),
                    };
                });
            }
            case ConnectionBrokerProtocol.Rename:
            {
                var path = reader.ReadPath();
                var name = reader.ReadString();
                reader.EnsureEnd();
                // An empty path is the Connection's root, which cannot be renamed, and the new
                // name must pass IsValidName before any provider is leased.
                if (path.Length == 0 || !SharedConnectionPath.IsValidName(name))
                    return Task.FromResult(ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.InvalidRequest));
                // The destination stays in the same parent folder, so a rename becomes a move that
                // changes only the last name.
                var destination = SharedConnectionPath.Join(SharedConnectionPath.ParentOf(path), name);
                return OnProviderAsync(request, call, async provider =>
                    Reply(await provider.MoveAsync(path, destination, call.Token).ConfigureAwait(false)));
            }
            case ConnectionBrokerProtocol.Move:
            case ConnectionBrokerProtocol.Copy:
            {
                var source = reader.ReadPath();
                var destination = reader.ReadPath();
                reader.EnsureEnd();
                // Moving or copying onto another Connection would take a transfer through this
                // device, which the storage operations here do not make.
                if (request.TargetConnectionId is not null)
                    return Task.FromResult(ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.NotSupported));
                // Only Copy passes ReplacesExisting to the provider; Move passes just the two
                // paths.
                return operation == ConnectionBrokerProtocol.Move
                    ? OnProviderAsync(request, call, async provider =>
                        Reply(await provider.MoveAsync(source, destination, call.Token).ConfigureAwait(false)))
                    : OnProviderAsync(request, call, async provider =>
                    {
                        var copied = await provider.CopyAsync(source, destination, request.ReplacesExisting, call.Token)
                            .ConfigureAwait(false);
                        return copied.Outcome switch
                        {
                            CopyOutcome.Copied => Ok(),
                            CopyOutcome.DestinationExists => ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.AlreadyExists),
                            _ => ConnectionBrokerProtocol.StatusOnly(StatusFor(copied.Reason)),
                        };
                    });
            }
            case ConnectionBrokerProtocol.Delete:
            {
                var path = reader.ReadPath();
                reader.EnsureEnd();
                // An empty path would delete the Connection's root, so it is refused.
                return path.Length == 0
                    ? Task.FromResult(ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.InvalidRequest))
                    : OnProviderAsync(request, call, async provider =>
                        Reply(await provider.DeleteAsync(path, call.Token).ConfigureAwait(false)));
            }
            // An operation name that SharingRequestCodec decoded but that has no case here is
            // answered as an invalid request.
            default:
                return Task.FromResult(ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.InvalidRequest));
        }
    }

    /// <summary>Runs one single-request operation on a provider lent for it alone.</summary>
    private async Task<byte[]> OnProviderAsync(
        SharingAccessRequest request,
        BrokerCall call,
        Func<ICloudProvider, Task<byte[]>> operation)
    {
        // The lease serves this one operation and is disposed by the await using block whatever
        // its outcome.
        var lease = await LeaseAsync(request.ConnectionId, call.Token).ConfigureAwait(false);
        await using (lease.ConfigureAwait(false))
        {
            try
            {
                return await operation(lease.Provider).ConfigureAwait(false);
            }
            catch (Exception failure) when (failure is not OperationCanceledException)
            {
                // Failures other than cancellation are reported on the lease, with the provider's
                // reason when there is one and null otherwise, and then rethrown so that
                // HandleAsync can turn them into a status.
                lease.ReportFailure((failure as ProviderException)?.Reason);
                throw;
            }
        }
    }

    /// <summary>Opens a download or upload handle and tells the peer its id.</summary>
    private async Task<byte[]> OpenAsync(
        SharingAccessRequest request,
        BrokerCall call,
        Func<ITransferProviderLease, BrokerHandle> open)
    {
        var lease = await LeaseAsync(request.ConnectionId, call.Token).ConfigureAwait(false);
        BrokerHandle handle;
        try
        {
            // Until the handle exists, the lease has no owner, so it is disposed here if
            // construction throws; after that, it goes away only with the handle.
            handle = open(lease);
        }
        catch
        {
            await lease.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // A full handle table answers TooManyOpen, and the new handle, with its lease, is disposed
        // at once.
        if (!_handles.TryAdd(handle, _clock.GetUtcNow()))
        {
            await handle.DisposeAsync().ConfigureAwait(false);
            return ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.TooManyOpen);
        }

        // The handle is handed back before its id is sent, which suggests TryAdd registers it as
        // in use. ReturnAsync disposes it instead if its session ended in the meantime.
        await ReturnAsync(handle).ConfigureAwait(false);
        return Reply(writer => writer.WriteGuid(handle.Id));
    }

    private async Task<byte[]> BrowseAsync(SharingPeer peer, SharingAccessRequest request, string path, BrokerCall call)
    {
        // Opening a listing leases a provider that the handle keeps for the listing's whole life,
        // not just this request.
        var lease = await LeaseAsync(request.ConnectionId, call.Token).ConfigureAwait(false);
        ListingHandle handle;
        try
        {
            handle = new ListingHandle(peer, request, lease, path)
            {
                SessionId = call.Session.Id,
                CloseTimeout = _options.HandleCloseTimeout,
            };
        }
        catch
        {
            await lease.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        if (!_handles.TryAdd(handle, _clock.GetUtcNow()))
        {
            await handle.DisposeAsync().ConfigureAwait(false);
            return ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.TooManyOpen);
        }

        // The first page is served in this request, with the newly added handle still borrowed;
        // PageAsync then returns it or removes it.
        return await PageAsync(handle, call).ConfigureAwait(false);
    }

    private async Task<byte[]> BrowseNextAsync(SharingPeer peer, SharingAccessRequest request, Guid handleId, BrokerCall call)
    {
        // Borrow returns null unless the id names a listing of this peer on this Connection;
        // StatusOfMissing then tells the peer why it is gone.
        var handle = _handles.Borrow<ListingHandle>(peer, handleId, request.ConnectionId, _clock.GetUtcNow());
        return handle is null
            ? ConnectionBrokerProtocol.StatusOnly(StatusOfMissing(peer, handleId))
            : await PageAsync(handle, call).ConfigureAwait(false);
    }

    /// <summary>
    /// One page of a borrowed listing: its handle id (empty once the listing is done, when the handle
    /// is closed) and the items, as many as fit under the page and reply limits.
    /// </summary>
    private async Task<byte[]> PageAsync(ListingHandle handle, BrokerCall call)
    {
        // Items are gathered without a status byte, so they can be copied raw into the reply after
        // its header.
        var items = new BrokerWriter(status: null);
        var count = 0;
        var done = false;
        try
        {
            while (count < _options.MaximumPageItems)
            {
                // An item held back by the previous page is sent first, before the enumerator is
                // advanced again.
                var item = handle.Pending;
                handle.Pending = null;
                if (item is null)
                {
                    // WaitAsync ties the wait for the next item to the call's token, so an ended
                    // session or a cancelled caller stops the page even when the enumerator does
                    // not observe the token.
                    if (!await handle.Items.MoveNextAsync().AsTask().WaitAsync(call.Token).ConfigureAwait(false))
                    {
                        done = true;
                        break;
                    }

                    item = OnTheWire(handle.Items.Current);
                }

                var next = new BrokerWriter(status: null);
                next.WriteItem(item);
                // An item that would take the reply past its limit waits for the next page.
                if (items.Length + next.Length > ConnectionBrokerProtocol.MaximumReplyBytes - 64 && count > 0)
                {
                    handle.Pending = item;
                    break;
                }

                items.WriteRaw(next.ToArray());
                count++;
            }
        }
        catch (Exception failure)
        {
            // Any failure, cancellation included, ends the listing: its handle is removed and
            // disposed before the failure is rethrown.
            handle.Lease.ReportFailure((failure as ProviderException)?.Reason);
            await DisposeAsync(_handles.RemoveBorrowed(handle)).ConfigureAwait(false);
            throw;
        }

        if (done)
            await DisposeAsync(_handles.RemoveBorrowed(handle)).ConfigureAwait(false);
        else
            await ReturnAsync(handle).ConfigureAwait(false);

        return Reply(writer =>
        {
            // An empty id tells the peer that the listing is finished and its handle is already
            // closed.
            writer.WriteGuid(done ? Guid.Empty : handle.Id);
            writer.WriteInt32(count);
            writer.WriteRaw(items.ToArray());
        });
    }

    private async Task<byte[]> CloseAsync(SharingPeer peer, SharingAccessRequest request, Guid handleId)
    {
        // Only a handle that no request is using at the moment is removed; otherwise the peer gets
        // the missing-handle status.
        var handle = _handles.RemoveIfIdle(peer, handleId, request.ConnectionId);
        if (handle is null)
            return ConnectionBrokerProtocol.StatusOnly(StatusOfMissing(peer, handleId));

        await handle.DisposeAsync().ConfigureAwait(false);
        return Ok();
    }

    /// <summary>
    /// Up to <paramref name="most"/> bytes of a download, and whether they are its last. A download
    /// that ended in failure answers with that failure, and its handle goes.
    /// </summary>
    private async Task<byte[]> DownloadReadAsync(SharingPeer peer, SharingAccessRequest request, Guid handleId, int most, BrokerCall call)
    {
        var handle = _handles.Borrow<DownloadHandle>(peer, handleId, request.ConnectionId, _clock.GetUtcNow());
        if (handle is null)
            return ConnectionBrokerProtocol.StatusOnly(StatusOfMissing(peer, handleId));

        byte[] chunk;
        bool end;
        try
        {
            // One pipe read, of which at most the requested count is taken. Example: 300 buffered
            // bytes and most = 100 give a 100-byte chunk, end stays false, and AdvanceTo leaves
            // the other 200 bytes for the next read.
            var read = await handle.Reader.ReadAsync(call.Token).ConfigureAwait(false);
            var taken = read.Buffer.Slice(0, Math.Min(read.Buffer.Length, most));
            chunk = taken.ToArray();
            // The download ends only when the pipe's writer has completed and this chunk took
            // everything left, including an empty final read.
            end = read.IsCompleted && taken.Length == read.Buffer.Length;
            handle.Reader.AdvanceTo(taken.End);
            if (end)
            {
                // At the end, the provider's download result decides the answer; a failure
                // replaces the last chunk with its status and drops the handle.
                var result = await handle.Download.ConfigureAwait(false);
                if (result.IsFailure)
                {
                    await DisposeAsync(_handles.RemoveBorrowed(handle)).ConfigureAwait(false);
                    return ConnectionBrokerProtocol.StatusOnly(StatusFor(result.Reason));
                }
            }
        }
        catch (Exception failure)
        {
            handle.Lease.ReportFailure((failure as ProviderException)?.Reason);
            await DisposeAsync(_handles.RemoveBorrowed(handle)).ConfigureAwait(false);
            throw;
        }

        // A finished download closes its handle, so later reads of the same id get the
        // missing-handle status.
        if (end)
            await DisposeAsync(_handles.RemoveBorrowed(handle)).ConfigureAwait(false);
        else
            await ReturnAsync(handle).ConfigureAwait(false);

        return Reply(writer =>
        {
            writer.WriteBool(end);
            writer.WriteRaw(chunk);
        });
    }

    private async Task<byte[]> UploadWriteAsync(SharingPeer peer, SharingAccessRequest request, Guid handleId, ReadOnlyMemory<byte> chunk, BrokerCall call)
    {
        var handle = _handles.Borrow<UploadHandle>(peer, handleId, request.ConnectionId, _clock.GetUtcNow());
        if (handle is null)
            return ConnectionBrokerProtocol.StatusOnly(StatusOfMissing(peer, handleId));

        try
        {
            // More bytes than the upload announced are refused, and the upload with them.
            if (handle.Written + chunk.Length > handle.Length)
            {
                await DisposeAsync(_handles.RemoveBorrowed(handle)).ConfigureAwait(false);
                return ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.InvalidRequest);
            }

            var flushed = await handle.Writer.WriteAsync(chunk, call.Token).ConfigureAwait(false);
            if (flushed.IsCompleted && handle.Upload.IsCompleted)
            {
                // The provider stopped reading: the upload has ended, and its outcome is the answer.
                var result = await handle.Upload.ConfigureAwait(false);
                await DisposeAsync(_handles.RemoveBorrowed(handle)).ConfigureAwait(false);
                // A provider that finished the upload successfully before all the announced bytes
                // arrived is still answered as Failed.
                return ConnectionBrokerProtocol.StatusOnly(result.IsFailure
                    ? StatusFor(result.Reason)
                    : ConnectionBrokerStatus.Failed);
            }

            // Written only counts bytes that the pipe accepted, which is what UploadComplete
            // compares against the announced length.
            handle.Written += chunk.Length;
        }
        catch (Exception failure)
        {
            handle.Lease.ReportFailure((failure as ProviderException)?.Reason);
            await DisposeAsync(_handles.RemoveBorrowed(handle)).ConfigureAwait(false);
            throw;
        }

        await ReturnAsync(handle).ConfigureAwait(false);
        return Ok();
    }

    private async Task<byte[]> UploadCompleteAsync(SharingPeer peer, SharingAccessRequest request, Guid handleId, BrokerCall call)
    {
        var handle = _handles.Borrow<UploadHandle>(peer, handleId, request.ConnectionId, _clock.GetUtcNow());
        if (handle is null)
            return ConnectionBrokerProtocol.StatusOnly(StatusOfMissing(peer, handleId));

        try
        {
            // A completion with fewer bytes than announced answers Incomplete, and the finally
            // block still removes the upload, so the peer must start again.
            if (handle.Written != handle.Length)
                return ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.Incomplete);

            // Completing the writer tells the provider that the data has ended; the provider's
            // result is then awaited, bounded by the call's token.
            await handle.Writer.CompleteAsync().ConfigureAwait(false);
            var result = await handle.Upload.WaitAsync(call.Token).ConfigureAwait(false);
            return result.IsSuccess
                ? Reply(writer => writer.WriteInt64(result.BytesTransferred))
                : ConnectionBrokerProtocol.StatusOnly(StatusFor(result.Reason));
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            handle.Lease.ReportFailure((failure as ProviderException)?.Reason);
            throw;
        }
        finally
        {
            // In every outcome, including the Incomplete answer and cancellation, the upload
            // handle is removed and disposed.
            await DisposeAsync(_handles.RemoveBorrowed(handle)).ConfigureAwait(false);
        }
    }

    private async Task<ITransferProviderLease> LeaseAsync(Guid connectionId, CancellationToken cancellationToken)
    {
        try
        {
            // Failures other than cancellation are wrapped, so StatusFor answers Unavailable and
            // reports the original exception.
            return await _providers.LeaseAsync(connectionId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            throw new ProviderUnavailableOnThisDeviceException(failure);
        }
    }

    /// <summary>Hands a borrowed handle back, closing it when it was detached while in use.</summary>
    private ValueTask ReturnAsync(BrokerHandle handle) => DisposeAsync(_handles.Return(handle, _clock.GetUtcNow()));

    /// <summary>
    /// Tolerates null, since the table's remove and return calls yield null when there is nothing
    /// to close.
    /// </summary>
    private static ValueTask DisposeAsync(BrokerHandle? handle) => handle?.DisposeAsync() ?? ValueTask.CompletedTask;

    private static void Dispose(IEnumerable<BrokerHandle> handles)
    {
        foreach (var handle in handles)
            _ = handle.DisposeAsync().AsTask();
    }

    /// <summary>Closes the handles of sessions that ended, and tells whoever listens.</summary>
    private void Report(IEnumerable<SharedConnectionSession> ended)
    {
        foreach (var session in ended)
        {
            // A session with no recorded end reason is reported as Revoked.
            var reason = session.EndedBy ?? SharedConnectionSessionEnd.Revoked;
            // Handles are removed with the session's end reason, which lets StatusOfMissing later
            // tell the peer why they are gone.
            Dispose(_handles.RemoveSession(session.Id, reason));
            SessionEnded?.Invoke(this, new SharedConnectionSessionEnded(InfoOf(session), reason));
        }
    }

    private void Sweep()
    {
        try
        {
            var now = _clock.GetUtcNow();
            // Handles left unused for at least HandleIdleTimeout are closed first, before any
            // session is ended.
            Dispose(_handles.RemoveIdleSince(now - _options.HandleIdleTimeout));
            // A session past ExpiresAt ends even while requests are running. Idleness, or a
            // disconnect longer than DisconnectGracePeriod, ends a session only when it has no
            // active requests.
            Report(_sessions.EndWhere(session =>
                now >= session.ExpiresAt
                || session.ActiveRequests == 0 && (now - session.LastActivity >= _options.SessionIdleTimeout
                    || session.DisconnectedSince is { } since && now - since >= _options.DisconnectGracePeriod)
                    ? SharedConnectionSessionEnd.Expired
                    : null));

            // Grants are re-checked at most once per AccessRecheckInterval, however often the
            // sweep fires.
            if (now - _lastAccessReview < _options.AccessRecheckInterval)
                return;
            _lastAccessReview = now;
            foreach (var deviceId in _sessions.Snapshot().Select(session => session.Peer.DeviceId).Distinct())
            {
                // Each device's review runs on its own without being awaited; only a faulted
                // review reaches OperationFailed.
                _ = ReviewAccessAsync(deviceId).ContinueWith(
                    review => OperationFailed?.Invoke(this, review.Exception!.GetBaseException()),
                    CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            }
        }
        catch (Exception failure)
        {
            // Sweep runs from the timer, so any failure is raised as OperationFailed instead of
            // escaping the callback.
            OperationFailed?.Invoke(this, failure);
        }
    }

    /// <summary>
    /// Handle counts come from the handle table, and health is judged against
    /// UnavailableAfterFailures at the moment the info is built.
    /// </summary>
    private SharedConnectionSessionInfo InfoOf(SharedConnectionSession session) => new(
        session.Id,
        session.Peer,
        session.ConnectionId,
        session.Permissions,
        session.OpenedAt,
        session.LastActivity,
        session.ExpiresAt,
        session.ActiveRequests,
        _handles.CountInSession(session.Id),
        session.HealthAfter(_options.UnavailableAfterFailures),
        session.DisconnectedSince is not null);

    /// <summary>Why a handle the peer named is not there: its session ended, or it never was.</summary>
    private ConnectionBrokerStatus StatusOfMissing(SharingPeer peer, Guid handleId)
        => _handles.EndingOf(peer, handleId) is { } reason ? StatusFor(reason) : ConnectionBrokerStatus.HandleNotFound;

    /// <summary>
    /// Revoked and any other reason not listed map to SessionEnded.
    /// </summary>
    private static ConnectionBrokerStatus StatusFor(SharedConnectionSessionEnd reason) => reason switch
    {
        SharedConnectionSessionEnd.Expired => ConnectionBrokerStatus.SessionExpired,
        SharedConnectionSessionEnd.ShuttingDown => ConnectionBrokerStatus.ShuttingDown,
        _ => ConnectionBrokerStatus.SessionEnded,
    };

    /// <summary>
    /// Network and authentication failures answer Unavailable, which counts against session health;
    /// every other reason, including null, answers Failed.
    /// </summary>
    private static ConnectionBrokerStatus StatusFor(ErrorReason? reason) => reason switch
    {
        ErrorReason.NotFound => ConnectionBrokerStatus.NotFound,
        ErrorReason.NetworkFailure or ErrorReason.AuthFailure => ConnectionBrokerStatus.Unavailable,
        _ => ConnectionBrokerStatus.Failed,
    };

    /// <summary>
    /// Malformed requests and missing items are peer-side outcomes and raise no OperationFailed;
    /// every other failure is raised, with a leasing failure reporting its inner exception.
    /// </summary>
    private ConnectionBrokerStatus StatusFor(Exception failure)
    {
        switch (failure)
        {
            case InvalidDataException:
                return ConnectionBrokerStatus.InvalidRequest;
            case FileNotFoundException or DirectoryNotFoundException:
                return ConnectionBrokerStatus.NotFound;
            case ProviderUnavailableOnThisDeviceException:
                OperationFailed?.Invoke(this, failure.InnerException ?? failure);
                return ConnectionBrokerStatus.Unavailable;
            case ProviderException provider:
                OperationFailed?.Invoke(this, failure);
                return StatusFor(provider.Reason);
            default:
                OperationFailed?.Invoke(this, failure);
                return ConnectionBrokerStatus.Failed;
        }
    }

    private static byte[] Reply(Result result)
        => result.IsSuccess ? Ok() : ConnectionBrokerProtocol.StatusOnly(StatusFor(result.Reason));

    private static byte[] Ok() => ConnectionBrokerProtocol.StatusOnly(ConnectionBrokerStatus.Ok);

    /// <summary>
    /// The default writer starts with the Ok status, so any reply built here is a success carrying
    /// the written fields.
    /// </summary>
    private static byte[] Reply(Action<BrokerWriter> write)
    {
        var writer = new BrokerWriter();
        write(writer);
        return writer.ToArray();
    }

    /// <summary>An item as the peer sees it: its path relative to the Connection, without leading slashes.</summary>
    private static StorageItem OnTheWire(StorageItem item) => item with { Path = item.Path.Trim('/') };

    /// <summary>The Connection could not be lent on this device: its storage or credentials are out of reach.</summary>
    private sealed class ProviderUnavailableOnThisDeviceException(Exception inner)
        : Exception(inner.Message, inner);
}
