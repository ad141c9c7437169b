using System.Collections.Concurrent;
using System.Diagnostics;

namespace Allalin.Security;

/// <summary>
/// An encrypted connection to a paired device. It carries identified requests and pings and
/// limits how many requests are in flight. It closes itself when a heartbeat ping goes
/// unanswered or the other device misbehaves.
/// </summary>
public sealed class DeviceSession : IAsyncDisposable, IDisposable
{
    internal DeviceSession(DeviceSessionConnection connection, DeviceSessionOptions options)
    {
        _connection = connection;
        _options = options;
        _slots = new SemaphoreSlim(
            connection.MaximumConcurrentRequests,
            connection.MaximumConcurrentRequests
        );
        // The reader and heartbeat start as soon as the session exists and stop only when _closing
        // is cancelled.
        _reading = Task.Run(ReadAsync);
        _heartbeat = Task.Run(HeartbeatAsync);
    }

    public TrustedDevice Peer => _connection.Peer;
    public int ProtocolVersion => _connection.Version;
    public bool IsOpen => Volatile.Read(ref _closed) == 0;
    public DeviceSessionFailure? Failure => _failure;
    /// <summary>Raised once, when the session closes; the argument is <see cref="Failure"/>, null when closed locally.</summary>
    public event EventHandler<DeviceSessionFailure?>? Closed;

    /// <summary>
    /// Sends a request and waits for the other device's answer. Only as many requests as the
    /// connection allows are in flight at once; further calls wait for a free slot.
    /// </summary>
    public async Task<byte[]> SendAsync(
        string operation,
        ReadOnlyMemory<byte> body,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default
    )
    {
        if (!DeviceSessionProtocol.IsValidOperation(operation))
        {
            throw new ArgumentException(
                "Operation names are 1 to 64 lowercase ASCII letters, digits, '.', '-' or '_', starting with a letter.",
                nameof(operation)
            );
        }

        // The body limit is checked here, before any slot is taken.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            body.Length,
            1048464,
            nameof(body)
        );
        var allowed = timeout ?? _options.DefaultRequestTimeout;
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(allowed, TimeSpan.Zero, nameof(timeout));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            allowed,
            _options.MaximumRequestTimeout,
            nameof(timeout)
        );

        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _closing.Token
        );
        try
        {
            // Waiting for a slot observes both the caller's token and session closing.
            await _slots.WaitAsync(waiting.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (_closing.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Closed while waiting for a free slot: nothing was sent for this call.
            throw Lost(false);
        }

        var requestId = Guid.NewGuid();
        var answered = new TaskCompletionSource<DeviceSessionMessage>(
            TaskCreationOptions.RunContinuationsAsynchronously
        );
        // Registered before the send, so an answer that arrives quickly already finds a waiter.
        _pending[requestId] = answered;
        var started = false;
        try
        {
            // Checked after registration: a close that raced the slot wait is caught here, before
            // anything is sent.
            if (!IsOpen)
            {
                throw Lost(false);
            }

            // From here the request may reach the peer, so any later failure reports it as
            // possibly delivered.
            started = true;
            // The grace period is added to the timeout so the peer can answer right at its own
            // deadline and the reply still arrives in time.
            waiting.CancelAfter(allowed + _options.ResponseGracePeriod);

            // Declared to the peer in whole milliseconds, rounded up with a minimum of 1. For
            // example 0.2 ms is sent as 1, and 1500.4 ms as 1501.
            var declaredMilliseconds = (uint)
                Math.Max(1, Math.Ceiling(allowed.TotalMilliseconds));
            await Observed(
                    _connection.SendAsync(
                        DeviceSessionMessage.Request(
                            requestId,
                            operation,
                            declaredMilliseconds,
                            body
                        ),
                        _closing.Token
                    )
                )
                .WaitAsync(waiting.Token)
                .ConfigureAwait(false);
            return Result(
                await answered.Task.WaitAsync(waiting.Token).ConfigureAwait(false)
            );
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            throw Lost(started);
        }
        catch (OperationCanceledException) when (started)
        {
            // The caller cancelled or the time ran out, so the answer is no longer wanted.
            // The other device is asked to cancel, and a late answer is skipped.
            Abandon(requestId);
            _ = CancelRemotelyAsync(requestId);
            // If the caller cancelled, an OperationCanceledException goes out; otherwise it was a
            // timeout.
            cancellationToken.ThrowIfCancellationRequested();
            throw new DeviceSessionException(DeviceSessionFailure.TimedOut, true);
        }
        catch (Exception exception)
            when (exception is IOException or ObjectDisposedException)
        {
            Close(_connection.LinkLostFailure);
            throw Lost(started, exception);
        }
        finally
        {
            // Runs on every path, success and failure alike, so the pending entry and the slot
            // taken above are always given back.
            _pending.TryRemove(requestId, out _);
            _slots.Release();
        }
    }

    public async Task<TimeSpan> PingAsync(CancellationToken cancellationToken = default)
    {
        // Ids only increase, so a pong with an id above the last one issued must be bogus.
        var pingId = (ulong)Interlocked.Increment(ref _lastPingId);
        var ponged = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously
        );
        _pings[pingId] = ponged;
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _closing.Token
        );
        var started = Stopwatch.GetTimestamp();
        try
        {
            if (!IsOpen)
            {
                throw Lost(false);
            }

            await Observed(_connection.SendAsync(DeviceSessionMessage.Ping(pingId), _closing.Token))
                .WaitAsync(waiting.Token)
                .ConfigureAwait(false);
            await ponged.Task.WaitAsync(waiting.Token).ConfigureAwait(false);
            return Stopwatch.GetElapsedTime(started);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            // A pong arriving later does not settle a ping already cancelled; its late answer is skipped.
            throw Lost(true);
        }
        catch (Exception exception)
            when (exception is IOException or ObjectDisposedException)
        {
            Close(_connection.LinkLostFailure);
            throw Lost(true, exception);
        }
        finally
        {
            _pings.TryRemove(pingId, out _);
        }
    }

    public void Dispose() => Close(null);

    public async ValueTask DisposeAsync()
    {
        // The close notice is sent before Close, because Close disposes the connection.
        if (IsOpen)
        {
            try
            {
                // Best-effort: the transport may already be unusable.
                using var notice = new CancellationTokenSource(CloseNoticeTimeout);
                await _connection
                    .SendAsync(
                        DeviceSessionMessage.Close(DeviceSessionCloseReason.Normal),
                        notice.Token
                    )
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
                when (exception
                        is OperationCanceledException
                            or IOException
                            or ObjectDisposedException
                ) { }
        }

        Close(null);
        // Waits until both background loops have finished, so no work is still running once
        // disposal returns.
        await Task.WhenAll(_reading, _heartbeat).ConfigureAwait(false);
    }

    public override string ToString() => "Device identity (redacted)";

    /// <summary>
    /// The first cause wins and only that one is reported; later calls do nothing.
    /// </summary>
    internal void Close(DeviceSessionFailure? failure)
    {
        // Any thread may call this; the exchange lets only one caller act.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
        {
            return;
        }

        _failure = failure;
        _closing.Cancel();
        _connection.Dispose();
        // Subscribers are called on the thread that closed the session, after cancellation and
        // disposal.
        Closed?.Invoke(this, failure);
    }

    /// <summary>
    /// Any status other than Ok means the peer received and handled the request, so every error is
    /// marked possibly delivered.
    /// </summary>
    private static byte[] Result(DeviceSessionMessage response) =>
        response.Status switch
        {
            DeviceResponseStatus.Ok => response.Body.ToArray(),
            DeviceResponseStatus.UnknownOperation => throw new DeviceSessionException(
                DeviceSessionFailure.UnknownOperation,
                true
            ),
            DeviceResponseStatus.Rejected => throw new DeviceSessionException(
                DeviceSessionFailure.Rejected,
                true
            ),
            DeviceResponseStatus.Busy => throw new DeviceSessionException(
                DeviceSessionFailure.Busy,
                true
            ),
            DeviceResponseStatus.TimedOut => throw new DeviceSessionException(
                DeviceSessionFailure.TimedOut,
                true
            ),
            _ => throw new DeviceSessionException(DeviceSessionFailure.RemoteFailure, true),
        };

    /// <summary>
    /// Stops a send that faults after the caller has stopped waiting from surfacing as an
    /// unobserved task exception.
    /// </summary>
    private static Task Observed(Task sending)
    {
        // Reading Exception marks the fault as observed. The continuation runs only for a faulted
        // send.
        _ = sending.ContinueWith(
            failed => failed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default
        );
        return sending;
    }

    private DeviceSessionException Lost(
        bool requestMayHaveBeenDelivered,
        Exception? innerException = null
    ) =>
        new(_failure ?? DeviceSessionFailure.Closed, requestMayHaveBeenDelivered, innerException);

    private async Task ReadAsync()
    {
        DeviceSessionFailure outcome;
        try
        {
            outcome = await ReadUntilClosedAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            // This was a local close, so the cause already recorded stands.
            return;
        }
        catch (DeviceSessionException exception)
        {
            outcome = exception.Failure;
        }
        catch (InvalidDataException)
        {
            // A malformed frame or message.
            outcome = DeviceSessionFailure.ProtocolViolation;
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            outcome = _connection.LinkLostFailure;
        }

        Close(outcome);
    }

    private async Task<DeviceSessionFailure> ReadUntilClosedAsync()
    {
        while (true)
        {
            var message = await _connection
                .ReceiveAsync(_closing.Token)
                .ConfigureAwait(false);
            if (message is not { } received)
            {
                // A null receive means the transport ended; the cause depends on whether trust was
                // revoked.
                return _connection.LinkLostFailure;
            }

            switch (received.Kind)
            {
                case DeviceSessionMessageKind.Response:
                    // A Cancelled response has no waiter; it is accepted only when the request was
                    // abandoned.
                    if (
                        received.Status != DeviceResponseStatus.Cancelled
                        && _pending.TryGetValue(received.RequestId, out var answer)
                    )
                    {
                        answer.TrySetResult(received);
                    }
                    else if (!WasAbandoned(received.RequestId))
                    {
                        // An answer to a request this side is not waiting for and did not abandon.
                        return DeviceSessionFailure.ProtocolViolation;
                    }

                    break;
                case DeviceSessionMessageKind.Pong:
                    if (_pings.TryRemove(received.PingId, out var ponged))
                    {
                        ponged.TrySetResult();
                    }
                    else if (received.PingId > (ulong)
                        Interlocked.Read(ref _lastPingId))
                    {
                        return DeviceSessionFailure.ProtocolViolation;
                    }

                    break;
                case DeviceSessionMessageKind.Close:
                    return received.CloseReason switch
                    {
                        DeviceSessionCloseReason.Idle => DeviceSessionFailure.TimedOut,
                        DeviceSessionCloseReason.NotTrusted => DeviceSessionFailure.NotTrusted,
                        DeviceSessionCloseReason.ProtocolViolation =>
                            DeviceSessionFailure.ProtocolViolation,
                        _ => DeviceSessionFailure.Closed,
                    };
                default:
                    return DeviceSessionFailure.ProtocolViolation;
            }
        }
    }

    /// <summary>
    /// Pings at the configured heartbeat interval, or at a third of the idle timeout if that is
    /// shorter. The session is closed when a ping goes unanswered within the heartbeat timeout.
    /// </summary>
    private async Task HeartbeatAsync()
    {
        // Pinging at least three times per idle timeout keeps the peer from closing the link as
        // idle.
        var interval = _connection.IdleTimeout / 3;
        var wait = _options.HeartbeatInterval < interval ? _options.HeartbeatInterval : interval;
        try
        {
            while (true)
            {
                await Task.Delay(wait, _closing.Token).ConfigureAwait(false);
                using var check = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
                // Each ping gets its own deadline, separate from the interval between pings.
                check.CancelAfter(_options.HeartbeatTimeout);
                try
                {
                    await PingAsync(check.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (!_closing.IsCancellationRequested)
                {
                    // Our own check fired without the connection closing: unanswered.
                    Close(DeviceSessionFailure.ConnectionLost);
                    return;
                }
            }
        }
        catch (Exception exception)
            when (exception is OperationCanceledException or DeviceSessionException)
        {
            // The session has closed; the reader holds the cause.
        }
    }

    private async Task CancelRemotelyAsync(Guid requestId)
    {
        try
        {
            await _connection
                .SendAsync(DeviceSessionMessage.Cancel(requestId), _closing.Token)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is OperationCanceledException or IOException or ObjectDisposedException) { }
    }

    /// <summary>How many abandoned requests are remembered so their late answers can be skipped; the oldest is forgotten first.</summary>
    private const int RememberedAbandonedRequests = 1024;

    /// <summary>How long a closing notice may take, so a vanished peer cannot hold the session.</summary>
    private static readonly TimeSpan CloseNoticeTimeout = TimeSpan.FromSeconds(2);

    private readonly DeviceSessionConnection _connection;
    private readonly DeviceSessionOptions _options;
    private readonly SemaphoreSlim _slots;
    private readonly Task _reading;
    private readonly Task _heartbeat;
    private readonly ConcurrentDictionary<
        Guid,
        TaskCompletionSource<DeviceSessionMessage>
    > _pending = new();
    private readonly ConcurrentDictionary<ulong, TaskCompletionSource> _pings = new();
    private readonly Lock _abandonedGate = new();
    private readonly Queue<Guid> _abandonedOrder = new();
    private readonly HashSet<Guid> _abandoned = [];
    private readonly CancellationTokenSource _closing = new();
    private long _lastPingId;
    private int _closed;
    private DeviceSessionFailure? _failure;

    /// <summary>
    /// Marks a request whose answer is no longer wanted. The number remembered is bounded, so a
    /// stream of timeouts cannot grow this without limit.
    /// </summary>
    private void Abandon(Guid requestId)
    {
        using var guard = _abandonedGate.EnterScope();
        // A duplicate add would put the same id in the queue twice, so duplicates are ignored.
        if (!_abandoned.Add(requestId))
        {
            return;
        }

        _abandonedOrder.Enqueue(requestId);
        // Keeps at most 1024 ids; the 1025th evicts the oldest, whose late answer would then count
        // as a violation.
        if (_abandonedOrder.Count > RememberedAbandonedRequests)
        {
            _abandoned.Remove(_abandonedOrder.Dequeue());
        }
    }

    private bool WasAbandoned(Guid requestId)
    {
        using var guard = _abandonedGate.EnterScope();
        return _abandoned.Contains(requestId);
    }
}
