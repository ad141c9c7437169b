using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// The upload session store the Transfer engine uses: the database's session table, each state sealed by
/// <see cref="UploadSessionProtector"/>.
/// </summary>
public sealed class ProtectedUploadSessionStore : IUploadSessionStore
{
    private readonly UploadSessionRepository _repository;
    private readonly UploadSessionProtector _protector;

    public ProtectedUploadSessionStore(UploadSessionRepository repository, UploadSessionProtector protector)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(protector);
        _repository = repository;
        _protector = protector;
    }

    /// <summary>A state that cannot be opened any more reads as none, so the upload starts a new session.</summary>
    public async Task<string?> LoadAsync(Guid transferId, CancellationToken cancellationToken = default)
    {
        var stored = await _repository.LoadAsync(transferId, cancellationToken).ConfigureAwait(false);
        return stored is null ? null : await _protector.UnprotectAsync(stored, cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveAsync(Guid transferId, string state, CancellationToken cancellationToken = default) =>
        await _repository.SaveAsync(transferId, await _protector.ProtectAsync(state, cancellationToken).ConfigureAwait(false), cancellationToken)
            .ConfigureAwait(false);

    public Task ClearAsync(Guid transferId, CancellationToken cancellationToken = default) =>
        _repository.ClearAsync(transferId, cancellationToken);
}
