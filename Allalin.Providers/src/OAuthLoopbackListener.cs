using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Allalin.Providers;

/// <summary>
/// Waits on the loopback addresses for the one redirect that completes a
/// sign-in, and the moment it arrives answers and lets go of the port.
/// </summary>
/// <remarks>
/// The whole window a sign-in is open is exactly how long this holds the port,
/// so a browser that answers but never asks cannot be allowed to borrow it: the
/// accepted client is read for one bounded request line, and a connection that
/// cannot produce one is simply closed and waited past. IPv6 is used when the
/// machine has it and dropped when a port's IPv6 side is already spoken for —
/// waiting on one address is not a reason to fail a sign-in an IPv4 callback
/// would have completed.
/// </remarks>
public sealed class OAuthLoopbackListener : IDisposable
{
    /// <summary>
    /// How long a connection gets to send its request line. A browser's
    /// redirect arrives in milliseconds; everything else is a reason to stop
    /// listening to it, not to keep a port.
    /// </summary>
    private static readonly TimeSpan RequestReadTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The most bytes read from one connection while looking for its request line.</summary>
    public const int MaximumRequestBytes = 16 * 1024;

    private readonly TcpListener _ipv4;
    private readonly TcpListener? _ipv6;
    private bool _disposed;

    private OAuthLoopbackListener(TcpListener ipv4, TcpListener? ipv6)
    {
        _ipv4 = ipv4;
        _ipv6 = ipv6;
        // Port is read back from the IPv4 listener because a requested port of 0 only becomes a
        // real number once that listener has started.
        Port = ((IPEndPoint)ipv4.LocalEndpoint).Port;
    }

    /// <summary>The port both loopback sides are listening on.</summary>
    public int Port { get; }

    /// <summary>
    /// Binds the IPv4 loopback and, where this machine has IPv6, the IPv6
    /// loopback on the same port.
    /// </summary>
    /// <param name="port">0 for whatever is free, otherwise the one the flow was set up with.</param>
    /// <exception cref="SocketException">The IPv4 loopback port is already in use.</exception>
    public static OAuthLoopbackListener Start(int port)
    {
        if (port is < 0 or > 65_535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), port, "A port is 0 to 65535.");
        }

        var ipv4 = new TcpListener(IPAddress.Loopback, port);
        ipv4.Start();
        // The IPv6 side binds to this number rather than to the requested one, so with port 0 both
        // sides end up sharing whatever port the IPv4 bind was given.
        var bound = ((IPEndPoint)ipv4.LocalEndpoint).Port;

        TcpListener? ipv6 = null;
        if (Socket.OSSupportsIPv6)
        {
            try
            {
                // A failed IPv6 bind is swallowed below, while a failed IPv4 bind above propagates
                // as the documented SocketException.
                ipv6 = new TcpListener(IPAddress.IPv6Loopback, bound);
                ipv6.Start();
            }
            catch (SocketException)
            {
                // Something already owns this port on ::1. IPv4 alone can still
                // complete the sign-in.
                ipv6 = null;
            }
        }
        return new OAuthLoopbackListener(ipv4, ipv6);
    }

    /// <summary>
    /// Waits for a redirect carrying the authorization code — or an error, a
    /// provider sends its refusal here as a complete response too.
    /// </summary>
    /// <returns>The query of the request the browser actually made.</returns>
    /// <exception cref="OperationCanceledException">The wait was cancelled first.</exception>
    public async Task<IReadOnlyDictionary<string, string>> WaitForRedirectAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // One accept loop per bound side; whichever receives the redirect first supplies the
            // result.
            var listeners = _ipv6 is null ? [_ipv4] : new[] { _ipv4, _ipv6 };
            var accepting = listeners.Select(listener => AcceptUntilRedirectAsync(listener, stop.Token)).ToList<Task<IReadOnlyDictionary<string, string>?>>();

            while (accepting.Count > 0)
            {
                // A side that returns null was cancelled or stopped, so the wait moves on to the
                // side still running.
                var finished = await Task.WhenAny(accepting).ConfigureAwait(false);
                accepting.Remove(finished);

                if (finished.IsCompletedSuccessfully && finished.Result is { } received)
                {
                    return received;
                }

                // Caller cancellation takes precedence over a side's fault, so the caller sees
                // OperationCanceledException rather than a socket error.
                cancellationToken.ThrowIfCancellationRequested();
                // Awaiting the faulted task rethrows its exception, and this only happens once no
                // other side is left that could still answer.
                if (finished.IsFaulted && accepting.Count == 0)
                {
                    // One side failing is not how this ends while the other can
                    // still answer; only when both stop do they say why.
                    await finished.ConfigureAwait(false);
                }
            }

            // Reached when every side has returned null; a cancelled wait still surfaces as
            // cancellation rather than the generic failure below.
            cancellationToken.ThrowIfCancellationRequested();
            throw new InvalidOperationException("The sign-in redirect listener stopped without a redirect.");
        }
        finally
        {
            // Whichever side won, the other one stops waiting.
            await stop.CancelAsync().ConfigureAwait(false);
        }
    }

    private static async Task<IReadOnlyDictionary<string, string>?> AcceptUntilRedirectAsync(
        TcpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Cancellation while accepting ends this side quietly with null, so the other
                // side's win does not show up as a fault here.
                client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }

            // Each client is disposed before the next accept, so at most one connection per side
            // is held open at a time.
            using (client)
            {
                var received = await TryAnswerAsync(client, cancellationToken).ConfigureAwait(false);
                if (received is not null)
                {
                    return received;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Reads one request off a connection and answers it. Anything that is not
    /// a redirect gets a small page and no result — the listener keeps waiting
    /// rather than ending the sign-in for a connection something else opened.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, string>?> TryAnswerAsync(
        TcpClient client, CancellationToken cancellationToken)
    {
        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The ten-second limit covers only reading the request line; the response is written under
        // the caller's token without it.
        readTimeout.CancelAfter(RequestReadTimeout);
        try
        {
            var stream = client.GetStream();
            var target = ParseTarget(await ReadRequestLineAsync(stream, readTimeout.Token).ConfigureAwait(false));
            if (target is null)
            {
                // The 400 answer goes out under the caller's token, because by this point the read
                // timeout may already have fired.
                await RespondAsync(stream, "400 Bad Request", "Allalin could not read that request.", cancellationToken).ConfigureAwait(false);
                return null;
            }

            var query = ParseQuery(target);
            // A request counts as the redirect only if it has a code or an error parameter; its
            // path is not compared with the registered one.
            if (!query.ContainsKey("code") && !query.ContainsKey("error"))
            {
                // A favicon request or a preconnection — keep listening.
                await RespondAsync(stream, "404 Not Found", "Nothing here.", cancellationToken).ConfigureAwait(false);
                return null;
            }

            var message = query.ContainsKey("error")
                ? "The sign-in did not complete. You can close this window and return to Allalin."
                : "You are signed in. You can close this window and return to Allalin.";
            await RespondAsync(stream, "200 OK", message, cancellationToken).ConfigureAwait(false);
            // The whole query, state included, goes back to the caller, and it is the caller that
            // checks state.
            return query;
        }
        catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException)
        {
            // A client that dropped mid-request is not the finish of the wait.
            return null;
        }
    }

    /// <summary>
    /// The request line, and no more than that: bounded, and cut off at the
    /// end of it rather than read out in full.
    /// </summary>
    private static async Task<string> ReadRequestLineAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[MaximumRequestBytes];
        var count = 0;
        // The buffer bounds the read at MaximumRequestBytes; a connection that never ends its
        // headers stops here and keeps only the bytes read so far.
        while (count < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(count), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            count += read;
            // Reading stops once the request headers have ended.
            var seen = Encoding.ASCII.GetString(buffer, 0, count);
            // A bare \n\n is accepted as well as \r\n\r\n so that clients using LF-only line
            // endings still end the read.
            if (seen.Contains("\r\n\r\n", StringComparison.Ordinal) || seen.Contains("\n\n", StringComparison.Ordinal))
            {
                break;
            }
        }

        var text = Encoding.ASCII.GetString(buffer, 0, count);
        var end = text.IndexOf('\n', StringComparison.Ordinal);
        // With no newline the whole text counts as the line, so a connection that closes early is
        // handed to ParseTarget as it is.
        return (end < 0 ? text : text[..end]).TrimEnd('\r');
    }

    /// <summary>The target of a GET request, or <see langword="null"/> for anything else.</summary>
    internal static string? ParseTarget(string requestLine)
    {
        var parts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only GET is accepted, with a case-sensitive match, which is the method the browser's
        // redirect uses.
        if (parts.Length < 2 || !string.Equals(parts[0], "GET", StringComparison.Ordinal))
        {
            return null;
        }
        // Only origin-form targets that start with "/" are accepted; absolute-form or "*" targets
        // give null and a 400.
        return parts[1].StartsWith('/') ? parts[1] : null;
    }

    /// <summary>The target's query, decoded. An absolute URL is not a request this ever receives.</summary>
    internal static IReadOnlyDictionary<string, string> ParseQuery(string target)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var start = target.IndexOf('?', StringComparison.Ordinal);
        if (start < 0)
        {
            return values;
        }
        var query = target[(start + 1)..];
        // Browsers do not send fragments, but one is cut off here anyway so it cannot end up
        // inside the last value.
        var fragment = query.IndexOf('#', StringComparison.Ordinal);
        if (fragment >= 0)
        {
            query = query[..fragment];
        }

        // Empty segments such as "a=1&&b=2" are dropped, and a key with no "=" maps to an empty
        // string.
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=', StringComparison.Ordinal);
            var key = Decode(separator < 0 ? pair : pair[..separator]);
            var value = separator < 0 ? string.Empty : Decode(pair[(separator + 1)..]);
            // First occurrence wins — a repeated key is either benign or an
            // attempt to make the later one look authoritative.
            values.TryAdd(key, value);
        }
        return values;
    }

    // Form decoding: a literal '+' is a space, while an encoded %2B still
    // decodes to a plus sign.
    private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

    private static async Task RespondAsync(Stream stream, string status, string message, CancellationToken cancellationToken)
    {
        var body = $"<!doctype html><html><head><meta charset=\"utf-8\"><title>Allalin</title></head>" +
                   $"<body style=\"font-family:sans-serif;padding:3em\"><p>{WebUtility.HtmlEncode(message)}</p></body></html>";
        var bytes = Encoding.UTF8.GetBytes(body);
        var header = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes.Length}\r\n" +
            "Cache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Stopping the listeners makes any accept that is still pending fail, so Dispose is also a
        // way to end a wait.
        _ipv4.Stop();
        _ipv6?.Stop();
    }
}
