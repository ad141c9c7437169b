using Allalin.Core;

namespace Allalin.Resilience;

/// <summary>Holds work while this computer is offline, looking at the network again every
/// <c>checkInterval</c>.</summary>
public sealed class ConnectivityGate
{
    private readonly IConnectivityProbe _probe;
    private readonly TimeSpan _checkInterval;

    public ConnectivityGate(IConnectivityProbe probe, TimeSpan checkInterval)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(checkInterval, TimeSpan.Zero);
        _probe = probe;
        _checkInterval = checkInterval;
    }

    /// <summary>Returns once the probe no longer reports offline; an unknown state lets work through.</summary>
    public async Task WaitUntilOnlineAsync(CancellationToken cancellationToken = default)
    {
        while (_probe.Probe() == ConnectivityState.Offline)
        {
            await Task.Delay(_checkInterval, cancellationToken).ConfigureAwait(false);
        }
    }
}
