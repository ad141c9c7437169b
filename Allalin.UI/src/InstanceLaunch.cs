namespace Allalin.UI;

/// <summary>
/// What this launch is, decided before anything else starts: the owner of the profile (it holds the
/// single-instance lock and answers other launches), a launch that handed over to the owner, or a
/// launch that only puts the drives back while holding the remount lock.
/// </summary>
public sealed class InstanceLaunch : IDisposable
{
    private readonly ExclusiveFileLock? _remountLock;

    private InstanceLaunch(InstanceRole role, SingleInstanceGuard? guard, ExclusiveFileLock? remountLock)
    {
        Role = role;
        Guard = guard;
        _remountLock = remountLock;
    }

    public InstanceRole Role { get; }

    /// <summary>The owner's claim on the profile and its hand-off channel; null for every other role.</summary>
    public SingleInstanceGuard? Guard { get; }

    /// <summary>Only the owner runs the Transfer Queue, the sync sweeps and the watchers.</summary>
    public bool OwnsTransfersAndSync => Role == InstanceRole.Owner;

    /// <summary>
    /// Claims the profile, or hands this launch's request to the copy that holds it.
    /// </summary>
    /// <param name="mountDrivesOnly">The launch was started by the login item to put the drives back.
    /// It asks a running owner to do that; with no owner it holds the remount lock and mounts them
    /// itself, leaving the profile free for a window that opens meanwhile.</param>
    public static async Task<InstanceLaunch> DecideAsync(
        bool mountDrivesOnly,
        string lockPath,
        string channelPath,
        string remountLockPath,
        TimeSpan handOffTimeout,
        CancellationToken cancellationToken = default)
    {
        var guard = SingleInstanceGuard.TryClaim(lockPath, channelPath);

        if (mountDrivesOnly)
        {
            if (guard is null
                && await SingleInstanceGuard.TrySendAsync(channelPath, InstanceCommand.MountDrives, handOffTimeout, cancellationToken).ConfigureAwait(false))
            {
                return new InstanceLaunch(InstanceRole.HandedOff, null, null);
            }

            // The profile's claim was only a question: a headless remount never owns the queue.
            guard?.Dispose();
            var remountLock = ExclusiveFileLock.TryAcquire(remountLockPath);
            return remountLock is null
                ? new InstanceLaunch(InstanceRole.RemountAlreadyRunning, null, null)
                : new InstanceLaunch(InstanceRole.HeadlessRemount, null, remountLock);
        }

        if (guard is not null)
        {
            // A guard that cannot listen still owns the profile; the caller says so in the log.
            guard.StartListening();
            return new InstanceLaunch(InstanceRole.Owner, guard, null);
        }

        return await SingleInstanceGuard.TrySendAsync(channelPath, InstanceCommand.Activate, handOffTimeout, cancellationToken).ConfigureAwait(false)
            ? new InstanceLaunch(InstanceRole.HandedOff, null, null)
            : new InstanceLaunch(InstanceRole.AlreadyRunningButUnreachable, null, null);
    }

    /// <summary>Releases the claim and the remount lock, whichever this launch holds.</summary>
    public void Dispose()
    {
        Guard?.Dispose();
        _remountLock?.Dispose();
    }
}
