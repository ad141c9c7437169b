namespace Allalin.Core;

/// <summary>Where the <see cref="SharingGrant"/>s a <see cref="SharingAuthorizer"/> checks are kept.</summary>
public interface ISharingGrantStore
{
    /// <summary>Both grant levels a device has for one Connection, or <see langword="null"/> when it has none.</summary>
    Task<ConnectionSharingGrants?> FindGrantsAsync(Guid deviceId, Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>Both grant levels for every Connection the device has a grant on.</summary>
    Task<IReadOnlyList<ConnectionSharingGrants>> ListGrantsAsync(Guid deviceId, CancellationToken cancellationToken = default);
}
