namespace Allalin.Core;

/// <summary>
/// One upload's record of the session its provider keeps open for it, so a later attempt can carry
/// the same session on instead of starting the upload again.
/// </summary>
public interface IUploadSessionJournal
{
    /// <summary>The provider's opaque session state, or <see langword="null"/> when none was recorded.</summary>
    Task<string?> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(string state, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
