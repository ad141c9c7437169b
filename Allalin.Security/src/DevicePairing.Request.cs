namespace Allalin.Security;

public sealed partial class DevicePairing
{
    /// <summary>
    /// Asks the device at the other end of <paramref name="link"/> to pair: exchanges names, asks the
    /// person here to compare codes while the other device asks its own, and trusts the peer only
    /// once both approved and the peer confirmed it stored this device.
    /// </summary>
    private async Task<DevicePairingResult> RequestPairingAsync(Link link, CancellationTokenSource phase,
        CancellationToken cancellationToken)
    {
        await DeviceLinkFrames.WriteAsync(link.Stream, DeviceLinkMessage.ClientConfirm, EncodeName(_options.DeviceName),
            phase.Token).ConfigureAwait(false);
        var confirm = await ReadControlAsync(link.Stream, phase.Token).ConfigureAwait(false);
        if (confirm[0] != (byte)DeviceLinkMessage.ServerConfirm)
        {
            throw new DeviceLinkException(DeviceLinkFailure.VerificationFailed, null);
        }

        var peerName = DecodeName(confirm);
        var request = await DescribeAsync(DevicePairingDirection.Outgoing, link, peerName, phase.Token)
            .ConfigureAwait(false);
        using var asking = CancellationTokenSource.CreateLinkedTokenSource(phase.Token);
        var approval = AskAsync(request, asking.Token);
        // The peer's verdict may arrive before or after the person here answers; nothing is sent
        // until both are known, since the peer withdraws its question on any early frame.
        var verdict = ReadOrNullAsync(link.Stream, phase.Token);
        if (await Task.WhenAny(approval, verdict).ConfigureAwait(false) == verdict
            && await verdict.ConfigureAwait(false) is not [(byte)DeviceLinkMessage.PairVerdict, 1])
        {
            await asking.CancelAsync().ConfigureAwait(false);
            _ = await approval.ConfigureAwait(false);
            return await verdict.ConfigureAwait(false) is [(byte)DeviceLinkMessage.PairVerdict, 0]
                ? new DevicePairingResult(DevicePairingOutcome.DeclinedByPeer)
                : Interrupted(phase);
        }

        if (!await approval.ConfigureAwait(false))
        {
            // Closing the link withdraws the question on the other device too.
            return new DevicePairingResult(DevicePairingOutcome.DeclinedHere);
        }

        switch (await verdict.ConfigureAwait(false))
        {
            case [(byte)DeviceLinkMessage.PairVerdict, 1]:
                break;
            case [(byte)DeviceLinkMessage.PairVerdict, 0]:
                return new DevicePairingResult(DevicePairingOutcome.DeclinedByPeer);
            default:
                return Interrupted(phase);
        }

        await DeviceLinkFrames.WriteAsync(link.Stream, DeviceLinkMessage.VerificationConfirmation, [1], phase.Token)
            .ConfigureAwait(false);
        // The peer answers once it has stored this device; only then is it trusted here.
        if (await ReadOrNullAsync(link.Stream, phase.Token).ConfigureAwait(false)
            is not [(byte)DeviceLinkMessage.Established])
        {
            return Interrupted(phase);
        }

        var device = await _trusted.TrustAsync(link.Peer, peerName, cancellationToken).ConfigureAwait(false);
        return new DevicePairingResult(DevicePairingOutcome.Trusted, device);
    }
}
