namespace Allalin.Core;

/// <summary>
/// Places a classified failure: a failure while this computer is offline is the local network's, and
/// otherwise the scope is the one the provider tagged the failure with (the first
/// <see cref="ProviderException"/> in the chain), or <see cref="FailureScope.Unknown"/>.
/// </summary>
public sealed class ReachabilityAssessor
{
    private readonly IConnectivityProbe _probe;

    public ReachabilityAssessor(IConnectivityProbe probe)
    {
        ArgumentNullException.ThrowIfNull(probe);
        _probe = probe;
    }

    public ValueTask<ReachabilityDiagnosis> AssessAsync(ErrorReason reason, Exception? exception, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var connectivity = _probe.Probe();
        // Only a definite Offline blames the local network; Unknown keeps the provider's own scope.
        var scope = connectivity == ConnectivityState.Offline ? FailureScope.LocalNetwork : ScopeOf(exception);
        return ValueTask.FromResult(new ReachabilityDiagnosis(reason, scope, connectivity));
    }

    private static FailureScope ScopeOf(Exception? exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is ProviderException tagged)
                return tagged.Scope;
        }

        return FailureScope.Unknown;
    }
}
