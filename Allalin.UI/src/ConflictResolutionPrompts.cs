namespace Allalin.UI;

/// <summary>
///     How somebody is asked which file a conflict's Connection keeps.
/// </summary>
public abstract class ConflictResolutionPrompts
{
    /// <summary>
    ///     Asks who decides the conflict.
    /// </summary>
    /// <returns>
    ///     <see cref="ConflictResolutionChoice.Undecided" /> when nobody decided.
    /// </returns>
    public abstract Task<ConflictResolutionChoice> ResolveAsync(
        ConflictDetails conflict,
        CancellationToken cancellationToken = default);
}
