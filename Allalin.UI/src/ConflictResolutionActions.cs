namespace Allalin.UI;

/// <summary>
///     What makes a decided conflict be settled the way it was decided.
/// </summary>
public abstract class ConflictResolutionActions
{
    /// <summary>
    ///     Carries out one decided resolution.
    /// </summary>
    public abstract Task<ConflictResolutionResult> ApplyAsync(
        ConflictDetails conflict,
        ConflictResolutionChoice choice,
        CancellationToken cancellationToken = default);
}
