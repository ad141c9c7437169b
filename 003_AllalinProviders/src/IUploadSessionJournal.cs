namespace Allalin.Providers;

/// <summary>
/// Where one transfer keeps the state of its resumable upload session, so a later attempt, even in
/// another run of the program, can resume it instead of starting over.
/// </summary>
/// <remarks>
/// The state is the provider's own text (<see cref="UploadSessionStates"/>); the journal keeps it
/// as it is and knows nothing of its form.
/// </remarks>
public interface IUploadSessionJournal
{
    /// <summary>The state saved for this transfer, or null when there is none.</summary>
    Task<string?> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>Replaces the saved state.</summary>
    Task SaveAsync(string state, CancellationToken cancellationToken = default);

    /// <summary>Forgets the saved state; clearing a journal that holds none is not an error.</summary>
    Task ClearAsync(CancellationToken cancellationToken = default);
}
