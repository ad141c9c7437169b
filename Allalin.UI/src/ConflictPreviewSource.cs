namespace Allalin.UI;

/// <summary>
///     Produces the images a conflict resolution modal shows.
/// </summary>
public abstract class ConflictPreviewSource
{
    /// <summary>
    ///     The image of the local side.
    /// </summary>
    public abstract Task<ConflictPreview> ForLocalAsync(
        ConflictDetails conflict,
        CancellationToken cancellationToken = default);

    /// <summary>
    ///     The image of the remote side.
    /// </summary>
    public abstract Task<ConflictPreview> ForRemoteAsync(
        ConflictDetails conflict,
        CancellationToken cancellationToken = default);
}
