using System.Security.Cryptography;

namespace Allalin.Security;

/// <summary>
/// The two halves of a device session's handshake over a transport to a trusted device: the
/// opener sends a signed Open, the answerer a signed Accept or a Refused, and both key the
/// session's cipher from a fresh key agreement bound to the transcript.
/// </summary>
internal static class DeviceSessionHandshake
{
    /// <summary>The opener's half: the connection to use, or the refusal thrown as a session failure.</summary>
    /// <exception cref="DeviceSessionException">The device refused, or its answer did not verify.</exception>
    public static async Task<DeviceSessionConnection> OpenAsync(IDeviceMessageTransport transport,
        DeviceIdentityStore identities, CancellationToken cancellationToken)
    {
        var peer = transport.Peer;
        var own = await identities.GetPublicIdentityAsync(cancellationToken).ConfigureAwait(false);
        using var agreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var body = DeviceSessionProtocol.OpenBody(DeviceSessionProtocol.MinimumVersion,
            DeviceSessionProtocol.CurrentVersion, RandomNumberGenerator.GetBytes(DeviceSessionProtocol.NonceBytes),
            agreement.ExportSubjectPublicKeyInfo());
        var signature = await identities.SignAsync(DeviceSessionProtocol.OpenSigned(body, own.DeviceId, peer.DeviceId),
            cancellationToken).ConfigureAwait(false);
        byte[] open = [.. body, .. signature];
        await transport.SendAsync(open, cancellationToken).ConfigureAwait(false);

        var answer = await transport.ReceiveAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new DeviceSessionException(transport.TrustRevoked ? DeviceSessionFailure.NotTrusted
                : DeviceSessionFailure.ConnectionLost);
        if (answer.Length == DeviceSessionProtocol.RefusedBytes)
        {
            throw new DeviceSessionException(DeviceSessionProtocol.RefusalIn(answer));
        }

        if (!DeviceSessionProtocol.IsWellFormedAccept(answer, DeviceSessionProtocol.MinimumVersion,
                DeviceSessionProtocol.CurrentVersion))
        {
            throw new DeviceSessionException(DeviceSessionFailure.ProtocolViolation);
        }

        var acceptBody = answer.AsSpan(0, DeviceSessionProtocol.AcceptBodyBytes);
        var transcript = DeviceSessionProtocol.Transcript(own.DeviceId, peer.DeviceId, open, acceptBody);
        // The Accept must be signed by the very identity this device trusts, over this exact exchange.
        if (!peer.Identity.VerifySignature(DeviceSessionProtocol.AcceptSigned(transcript),
                answer.AsSpan(DeviceSessionProtocol.AcceptBodyBytes)))
        {
            throw new DeviceSessionException(DeviceSessionFailure.VerificationFailed);
        }

        var (clientToServer, serverToClient) = DeviceSessionProtocol.DeriveKeys(agreement,
            DeviceSessionProtocol.PublicKeyInAccept(answer), transcript);
        var cipher = new DeviceSessionCipher(answer[1], DeviceSessionProtocol.SessionIdIn(answer).ToArray(),
            clientToServer, serverToClient, isClient: true);
        return new DeviceSessionConnection(transport, cipher,
            DeviceSessionProtocol.MaximumConcurrentRequestsIn(answer), DeviceSessionProtocol.IdleTimeoutIn(answer));
    }

    /// <summary>
    /// The answerer's half: reads the Open and accepts it, or refuses with <paramref name="refusal"/>
    /// (or for want of a common version) and returns <see langword="null"/>.
    /// </summary>
    /// <exception cref="DeviceSessionException">The Open was malformed or its signature did not verify.</exception>
    public static async Task<DeviceSessionConnection?> AnswerAsync(IDeviceMessageTransport transport,
        DeviceIdentityStore identities, DeviceSessionOptions options, DeviceSessionFailure? refusal,
        CancellationToken cancellationToken)
    {
        var peer = transport.Peer;
        var open = await transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
        if (open is null)
        {
            return null;
        }

        if (refusal is { } reason)
        {
            await transport.SendAsync(DeviceSessionProtocol.Refused(reason), cancellationToken).ConfigureAwait(false);
            return null;
        }

        if (!DeviceSessionProtocol.IsWellFormedOpen(open))
        {
            throw new DeviceSessionException(DeviceSessionFailure.ProtocolViolation);
        }

        var own = await identities.GetPublicIdentityAsync(cancellationToken).ConfigureAwait(false);
        if (!peer.Identity.VerifySignature(
                DeviceSessionProtocol.OpenSigned(open.AsSpan(0, DeviceSessionProtocol.OpenBodyBytes), peer.DeviceId, own.DeviceId),
                open.AsSpan(DeviceSessionProtocol.OpenBodyBytes)))
        {
            throw new DeviceSessionException(DeviceSessionFailure.VerificationFailed);
        }

        if (DeviceSessionProtocol.Negotiate(open[1], open[2]) is not { } version)
        {
            await transport.SendAsync(DeviceSessionProtocol.Refused(DeviceSessionFailure.IncompatibleVersion),
                cancellationToken).ConfigureAwait(false);
            return null;
        }

        using var agreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var sessionId = RandomNumberGenerator.GetBytes(DeviceSessionProtocol.SessionIdBytes);
        var acceptBody = DeviceSessionProtocol.AcceptBody(version,
            RandomNumberGenerator.GetBytes(DeviceSessionProtocol.NonceBytes), agreement.ExportSubjectPublicKeyInfo(),
            sessionId, (ushort)options.MaximumConcurrentRequests, (uint)options.IdleTimeout.TotalMilliseconds);
        var transcript = DeviceSessionProtocol.Transcript(peer.DeviceId, own.DeviceId, open, acceptBody);
        var signature = await identities.SignAsync(DeviceSessionProtocol.AcceptSigned(transcript), cancellationToken)
            .ConfigureAwait(false);
        await transport.SendAsync((byte[])[.. acceptBody, .. signature], cancellationToken).ConfigureAwait(false);

        // Both ends derive the same two keys; the first is the opener's writing key.
        var (clientToServer, serverToClient) = DeviceSessionProtocol.DeriveKeys(agreement,
            DeviceSessionProtocol.PublicKeyInOpen(open), transcript);
        var cipher = new DeviceSessionCipher(version, sessionId, clientToServer, serverToClient, isClient: false);
        return new DeviceSessionConnection(transport, cipher, options.MaximumConcurrentRequests, options.IdleTimeout);
    }
}
