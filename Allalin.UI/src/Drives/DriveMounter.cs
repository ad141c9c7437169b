namespace Allalin.UI.Drives;

/// <summary>What puts a connection's drive up and takes it down; <see cref="RcloneDriveMounter"/> is the one there is.</summary>
public abstract class DriveMounter
{
    /// <summary>Why no drive can be mounted on this computer, or <see langword="null"/> when one can.</summary>
    public abstract string? WhyUnavailable();

    /// <summary>Mounts the drive <paramref name="spec"/> describes.</summary>
    public abstract Task<DriveMountOutcome> MountAsync(DriveMountSpec spec, CancellationToken cancellationToken);

    /// <summary>Takes the drive down; false when it is still mounted afterwards.</summary>
    public abstract Task<bool> UnmountAsync(DriveMountRecord record, CancellationToken cancellationToken);

    /// <summary>Whether the drive is mounted and answering.</summary>
    public abstract bool IsMounted(DriveMountRecord record);
}
