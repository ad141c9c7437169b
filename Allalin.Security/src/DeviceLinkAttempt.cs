using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Allalin.Security;

/// <summary>
/// What one endpoint's share of a single outbound connection attempt came to.
/// </summary>
/// <remarks>
/// A connection can be tried at several addresses, so a dial that comes to nothing can have
/// exercised several of these, one per address. They are reported individually rather than
/// collapsed into one summary outcome, because success or failure on one does not say anything
/// about the others, and discarding a rejected one would hide exactly the diagnostic that points
/// at the real problem.
/// </remarks>
public sealed class DeviceLinkAttempt
{
    internal DeviceLinkAttempt(
        IPEndPoint endpoint, DeviceLinkFailure failure, SocketError? socketError, TimeSpan elapsed)
    {
        Endpoint = endpoint;
        Failure = failure;
        SocketError = socketError;
        Elapsed = elapsed;
    }

    /// <summary>
    /// The endpoint this attempt was made to.
    /// </summary>
    public IPEndPoint Endpoint { get; }
    public DeviceLinkFailure Failure { get; }

    /// <summary>
    /// The socket-level error behind the failure, where there was a socket to fail on.
    /// </summary>
    /// <remarks>
    /// <see cref="DeviceLinkFailure.SecureLinkFailed"/> in particular is unactionable without this: it
    /// reports only that the handshake stopped, not why.
    /// </remarks>
    public SocketError? SocketError { get; }

    public TimeSpan Elapsed { get; }

    public override string ToString()
    {
        return string.Create(CultureInfo.InvariantCulture,
            $"{Endpoint} {Failure}{(SocketError is { } error ? $" ({error})" : "")} after {(long)Elapsed.TotalMilliseconds} ms");
    }
}
