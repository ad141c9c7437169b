using System.Collections.Concurrent;

namespace Allalin.Security;

/// <summary>
/// The serving end of a device session: answers the peer's pings, runs each request it is allowed
/// through the handler registered for its operation, and ends when the peer closes, falls idle,
/// breaks the protocol or stops being trusted.
/// </summary>
internal sealed class IncomingDeviceSession
{
    private readonly DeviceSessionConnection _connection;
    private readonly TrustedDeviceStore _trusted;
    private readonly Func<string, DeviceRequestHandler?> _handlers;
    private readonly DeviceSessionOptions _options;
    private readonly Action<Exception> _report;
    private readonly IDeviceRequestAuthorizer? _authorizer;
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _running = new();

    public IncomingDeviceSession(DeviceSessionConnection connection, TrustedDeviceStore trusted,
        Func<string, DeviceRequestHandler?> handlers, DeviceSessionOptions options, Action<Exception> report,
        IDeviceRequestAuthorizer? authorizer)
    {
        _connection = connection;
        _trusted = trusted;
        _handlers = handlers;
        _options = options;
        _report = report;
        _authorizer = authorizer;
    }

    /// <summary>Whether the store still trusts the device under the keys it connected with.</summary>
    public static async Task<bool> IsStillTrustedAsync(TrustedDeviceStore trusted, TrustedDevice peer,
        CancellationToken cancellationToken)
        => await trusted.FindAsync(peer.DeviceId, cancellationToken).ConfigureAwait(false) is { } current
            && current.Identity.HasSameKeysAs(peer.Identity);

    /// <summary>Serves the session until it ends; requests still running are cancelled and awaited.</summary>
    public async Task RunAsync(CancellationToken stopping)
    {
        using var ending = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        var requests = new List<Task>();
        try
        {
            var reason = await ServeAsync(requests, ending.Token).ConfigureAwait(false);
            if (reason is { } told)
            {
                await SayCloseAsync(told).ConfigureAwait(false);
            }
        }
        finally
        {
            await ending.CancelAsync().ConfigureAwait(false);
            await Task.WhenAll(requests).ConfigureAwait(false);
        }
    }

    /// <summary>Reads until the session ends; returns the close reason to tell the peer, if any.</summary>
    private async Task<DeviceSessionCloseReason?> ServeAsync(List<Task> requests, CancellationToken ending)
    {
        while (true)
        {
            DeviceSessionMessage? next;
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(ending))
            {
                // A live opener pings well inside the idle timeout, so silence this long means it is gone.
                idle.CancelAfter(_connection.IdleTimeout);
                try
                {
                    next = await _connection.ReceiveAsync(idle.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ending.IsCancellationRequested)
                {
                    return DeviceSessionCloseReason.Idle;
                }
                catch (DeviceSessionException)
                {
                    return DeviceSessionCloseReason.ProtocolViolation;
                }
            }

            if (next is not { } message || message.Kind == DeviceSessionMessageKind.Close)
            {
                return null;
            }

            switch (message.Kind)
            {
                case DeviceSessionMessageKind.Ping:
                    await _connection.SendAsync(DeviceSessionMessage.Pong(message.PingId), ending).ConfigureAwait(false);
                    break;
                case DeviceSessionMessageKind.Cancel:
                    try
                    {
                        if (_running.TryGetValue(message.RequestId, out var running))
                        {
                            await running.CancelAsync().ConfigureAwait(false);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // The request finished while its cancel was on the way.
                    }

                    break;
                case DeviceSessionMessageKind.Request:
                    if (!await IsStillTrustedAsync(_trusted, _connection.Peer, ending).ConfigureAwait(false))
                    {
                        return DeviceSessionCloseReason.NotTrusted;
                    }

                    if (_running.ContainsKey(message.RequestId))
                    {
                        // A request id is used once; a second one while the first runs is not a request.
                        return DeviceSessionCloseReason.ProtocolViolation;
                    }

                    if (_running.Count >= _connection.MaximumConcurrentRequests)
                    {
                        await RespondAsync(message.RequestId, DeviceResponseStatus.Busy, default, ending).ConfigureAwait(false);
                        break;
                    }

                    var cancel = CancellationTokenSource.CreateLinkedTokenSource(ending);
                    _running[message.RequestId] = cancel;
                    requests.RemoveAll(done => done.IsCompleted);
                    requests.Add(Task.Run(() => HandleAsync(message, cancel), CancellationToken.None));
                    break;
                default:
                    // A serving end sends no requests or pings, so an answer to one is out of place.
                    return DeviceSessionCloseReason.ProtocolViolation;
            }
        }
    }

    /// <summary>Runs one request within its deadline and answers it, whatever came of it.</summary>
    private async Task HandleAsync(DeviceSessionMessage message, CancellationTokenSource cancel)
    {
        var status = DeviceResponseStatus.Ok;
        ReadOnlyMemory<byte> body = default;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
        var allowed = TimeSpan.FromMilliseconds(message.TimeoutMilliseconds);
        deadline.CancelAfter(allowed < _options.MaximumRequestTimeout ? allowed : _options.MaximumRequestTimeout);
        try
        {
            var request = new DeviceRequest(_connection.Peer, message.RequestId, message.Operation, message.Body);
            var handler = _handlers(message.Operation);
            if (handler is null)
            {
                status = DeviceResponseStatus.UnknownOperation;
            }
            else if (_authorizer is not null
                && !await _authorizer.AuthorizeAsync(request, deadline.Token).ConfigureAwait(false))
            {
                status = DeviceResponseStatus.Rejected;
            }
            else
            {
                body = await handler(request, deadline.Token).ConfigureAwait(false);
            }
        }
        catch (DeviceRequestRejectedException)
        {
            status = DeviceResponseStatus.Rejected;
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            status = cancel.IsCancellationRequested ? DeviceResponseStatus.Cancelled : DeviceResponseStatus.TimedOut;
        }
        catch (Exception failure)
        {
            // The peer learns only that it failed; the reason stays on this device.
            _report(failure);
            status = DeviceResponseStatus.Failed;
        }

        // Released before answering, so the peer's next request never finds this slot still taken.
        _running.TryRemove(message.RequestId, out _);
        try
        {
            await RespondAsync(message.RequestId, status, status == DeviceResponseStatus.Ok ? body : default,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is IOException or ObjectDisposedException
            or OperationCanceledException or DeviceSessionException)
        {
            // The session has ended; there is no one left to answer.
        }
        finally
        {
            cancel.Dispose();
        }
    }

    private Task RespondAsync(Guid requestId, DeviceResponseStatus status, ReadOnlyMemory<byte> body,
        CancellationToken cancellationToken) =>
        _connection.SendAsync(DeviceSessionMessage.Response(requestId, status, body), cancellationToken);

    /// <summary>Tells the peer why the session ends, as far as the link still carries it.</summary>
    private async Task SayCloseAsync(DeviceSessionCloseReason reason)
    {
        try
        {
            using var notice = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _connection.SendAsync(DeviceSessionMessage.Close(reason), notice.Token).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is IOException or ObjectDisposedException
            or OperationCanceledException or DeviceSessionException)
        {
        }
    }
}
