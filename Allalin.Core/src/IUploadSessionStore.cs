namespace Allalin.Core;

/// <summary>
/// Where each Transfer's upload session state is kept between attempts and launches, keyed by the Transfer's id.
/// </summary>
public interface IUploadSessionStore
{
    /// <summary>The state saved for the Transfer, or <see langword="null"/> when there is none.</summary>
    Task<string?> LoadAsync(Guid transferId, CancellationToken cancellationToken = default);

    Task SaveAsync(Guid transferId, string state, CancellationToken cancellationToken = default);

    Task ClearAsync(Guid transferId, CancellationToken cancellationToken = default);
}
