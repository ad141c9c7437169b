using System.Net.Sockets;
using System.Text;

namespace Allalin.UI;

/// <summary>Makes the desktop window a singleton for a profile: one claim wins
/// the lock, and a launch that loses it can hand the window over and close
/// instead of opening a second copy.
/// <para>No UI type appears here on purpose: the window decides what the
/// request means (restore and focus), and this type owns only the lock and the
/// channel, which are what the tests drive.</para></summary>
public sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>How long a second launch retries the hand-off before giving up:
    /// the holder may still be opening its window.</summary>
    public static readonly TimeSpan DefaultHandOffTimeout = TimeSpan.FromSeconds(5);

    // sun_path is 108 bytes in the kernel struct; keeping well inside it spares
    // every caller the platform's exact limit.
    internal const int MostChannelPathBytes = 100;

    private const string Acknowledgement = "ok";

    private readonly ExclusiveFileLock _lock;
    private readonly CancellationTokenSource _stop = new();
    private Socket? _listener;
    private Task _listening = Task.CompletedTask;
    private int _disposed;

    private SingleInstanceGuard(ExclusiveFileLock heldLock, string channelPath)
    {
        _lock = heldLock;
        ChannelPath = channelPath;
    }

    /// <summary>A command arrived from a launch that lost the claim.</summary>
    public event EventHandler<InstanceCommandEventArgs>? CommandReceived;

    /// <summary>The socket other launches reach this one through.</summary>
    public string ChannelPath { get; }

    /// <summary>Whether the hand-off socket is answering; false until
    /// <see cref="StartListening"/> has succeeded.</summary>
    public bool IsListening => _listener is not null;

    /// <summary>The accept loop, for a test that must wait for it to exit; a
    /// never-started guard yields an already-completed task.</summary>
    internal Task Listening => _listening;

    /// <summary>Claims <paramref name="lockPath"/> for this launch, or returns
    /// null when another launch of the same profile already holds it; the
    /// caller should then call <see cref="TrySendAsync"/> and exit.</summary>
    public static SingleInstanceGuard? TryClaim(string lockPath, string channelPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelPath);

        // TryAcquire returning null means another launch of the same profile holds the lock. No
        // guard is created and no socket is touched.
        ExclusiveFileLock? @lock = ExclusiveFileLock.TryAcquire(lockPath);
        return @lock is null ? null : new SingleInstanceGuard(@lock, channelPath);
    }

    /// <summary>Starts answering hand-off commands on the channel; false when
    /// this platform offers none or the socket cannot be bound.</summary>
    public bool StartListening()
    {
        // Disposal is one-way: a guard that has been disposed can never listen again.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Calling this again on a guard that is already listening is a no-op and reports success.
        if (_listener is not null)
        {
            return true;
        }
        if (!CanUseChannel(ChannelPath))
        {
            return false;
        }

        try
        {
            // Rebinding needs the previous socket node gone; holding the lock
            // makes the slot this instance's alone, stale file or live.
            File.Delete(ChannelPath);
            // This is a Unix domain stream socket. Where the OS lacks one, CanUseChannel has
            // already returned false.
            Socket listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(ChannelPath));
            // The backlog of 8 only limits connections that are queued and not yet accepted. Each
            // accepted peer moves straight to its own task.
            listener.Listen(8);

            _listener = listener;
            // The listener is captured by value: if Dispose ran before this
            // line, the task observes a disposed listener and exits rather than
            // listening on a swept pathname.
            _listening = Task.Run(() => AcceptAsync(listener, _stop.Token));
            return true;
        }
        catch (Exception ex) when (ex is SocketException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // _listener is assigned only after Bind and Listen have succeeded. A socket that
            // failed to bind is not kept here, and IsListening stays false.
            _listener?.Dispose();
            _listener = null;
            return false;
        }
    }

    /// <summary>
    /// Hands <paramref name="command"/> to the holder of the profile's lock,
    /// retrying until <paramref name="timeout"/> passes: false means no holder
    /// answered in time and nobody listened, so the caller should take over.
    /// </summary>
    public static async Task<bool> TrySendAsync(
        string channelPath,
        InstanceCommand command,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // Unknown, undefined values and unusable paths return false at once, with no retries, so the
        // caller takes over straight away.
        if (!Enum.IsDefined(command) || command == InstanceCommand.Unknown || !CanUseChannel(channelPath))
        {
            return false;
        }

        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The deadline covers every attempt together, not each attempt. The default of 5 s with
        // 100 ms gaps allows roughly fifty tries.
        deadline.CancelAfter(timeout);
        while (!deadline.IsCancellationRequested)
        {
            if (await TrySendOnceAsync(channelPath, command, deadline.Token).ConfigureAwait(false))
            {
                return true;
            }
            try
            {
                // The holder may still be between winning and listening.
                await Task.Delay(TimeSpan.FromMilliseconds(100), deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        // A caller's own cancellation surfaces as an exception. Only the timeout running out gives
        // false.
        cancellationToken.ThrowIfCancellationRequested();
        return false;
    }

    public void Dispose()
    {
        // The atomic exchange makes a second or concurrent Dispose return without cancelling or
        // releasing anything twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancelling first lets the accept loop exit before the listener is disposed beneath it.
        _stop.Cancel();

        if (_listener is not null)
        {
            _listener.Dispose();
            // The accept loop was cancelled above; bounded so teardown can
            // never hang on it.
            try { _listening.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }

            // Owning the lock, the socket node is this instance's own.
            try { File.Delete(ChannelPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // The lock is released only after the socket node has been removed. A launch that wins the
        // lock next then binds to a path that is already free.
        _lock.Dispose();
        _stop.Dispose();
    }

    /// <summary>True when the platform has the socket and the path fits it
    /// (UTF-8 bytes, since that is what the socket address carries).</summary>
    internal static bool CanUseChannel(string channelPath) =>
        !string.IsNullOrWhiteSpace(channelPath)
        && Socket.OSSupportsUnixDomainSockets
        && Encoding.UTF8.GetByteCount(channelPath) <= MostChannelPathBytes;

    private static async Task<bool> TrySendOnceAsync(string channelPath, InstanceCommand command, CancellationToken token)
    {
        try
        {
            using Socket socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(channelPath), token).ConfigureAwait(false);
            await using NetworkStream stream = new(socket, ownsSocket: false);

            // The wire format is the enum member's name followed by a line feed. The receiver
            // parses it case-sensitively.
            byte[] request = Encoding.UTF8.GetBytes(command + "\n");
            await stream.WriteAsync(request, token).ConfigureAwait(false);
            await stream.FlushAsync(token).ConfigureAwait(false);

            string? reply = await ReadLineAsync(stream, token).ConfigureAwait(false);
            // Only the exact reply "ok" counts as handed over. "unknown", an empty reply or a
            // cut-off reply all lead to another retry.
            return string.Equals(reply, Acknowledgement, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
        {
            return false;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return false;
        }
    }

    private async Task AcceptAsync(Socket listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            Socket client;
            try
            {
                client = await listener.AcceptAsync(token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                break;
            }

            // Each peer gets its own task: one slow client never holds up the
            // next launch's hand-off.
            _ = Task.Run(() => AnswerAsync(client, token));
        }
    }

    private async Task AnswerAsync(Socket client, CancellationToken token)
    {
        using (client)
        {
            try
            {
                using CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each peer gets five seconds to send its line and take the reply. A client that
                // says nothing cannot keep its task alive for long.
                bounded.CancelAfter(TimeSpan.FromSeconds(5));

                await using NetworkStream stream = new(client, ownsSocket: false);
                string? line = await ReadLineAsync(stream, bounded.Token).ConfigureAwait(false);

                // A null line, for example a peer that closed at once, fails TryParse and becomes
                // Unknown.
                InstanceCommand command = Enum.TryParse(line, ignoreCase: false, out InstanceCommand parsed)
                    && Enum.IsDefined(parsed) && parsed != InstanceCommand.Unknown
                    ? parsed
                    : InstanceCommand.Unknown;

                if (command != InstanceCommand.Unknown)
                {
                    // The event is raised on this socket task, not on the UI thread. Handlers have
                    // to marshal onto the UI thread themselves.
                    Raise(command);
                }

                // Unknown lines get a refusal rather than silence, so the peer
                // does not wait for an answer.
                string reply = command == InstanceCommand.Unknown ? "unknown\n" : Acknowledgement + "\n";
                await stream.WriteAsync(Encoding.UTF8.GetBytes(reply), bounded.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
                // A peer that dies mid-hand-off has no further claims on this
                // instance.
            }
        }
    }

    private void Raise(InstanceCommand command)
    {
        try
        {
            CommandReceived?.Invoke(this, new InstanceCommandEventArgs(command));
        }
        catch (Exception)
        {
            // A bad handler must not fail the socket.
        }
    }

    /// <summary>Reads one UTF-8 line byte by byte (no read-ahead consumes a
    /// following byte the sender might already have started), capped so a
    /// sender that never ends the line cannot grow the buffer.</summary>
    private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken token)
    {
        const int MaxLineBytes = 64;
        byte[] buffer = new byte[1];
        StringBuilder line = new();

        // The cap counts characters, and each byte becomes one character, so at most 64 bytes are
        // read. A line that reaches the cap without a line feed gives null.
        while (line.Length < MaxLineBytes)
        {
            int read = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
            if (read == 0)
            {
                return line.Length == 0 ? null : line.ToString();
            }
            if (buffer[0] == '\n')
            {
                return line.ToString();
            }
            // Each byte is cast straight to a char, so only ASCII comes through unchanged. That is
            // enough for enum names.
            line.Append((char)buffer[0]);
        }
        return null;
    }
}
