namespace Allalin.Security;

/// <summary>
/// Where a connection's credentials are kept: the operating system's keyring or Allalin's own
/// encrypted file.
/// </summary>
/// <remarks>
/// A connection's values are saved and read back as one bundle under its id; nothing is kept for
/// an id until something has been saved for it.
/// </remarks>
public interface ICredentialStore
{
    /// <summary>Records <paramref name="values"/> for the connection, replacing what was there.</summary>
    Task SaveAsync(Guid connectionId, IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken = default);

    /// <summary>The connection's values, or <see langword="null"/> when nothing is stored for it.</summary>
    Task<IReadOnlyDictionary<string, string>?> GetAsync(Guid connectionId,
        CancellationToken cancellationToken = default);

    /// <summary>Forgets the connection's values; <see langword="false"/> when there were none.</summary>
    Task<bool> DeleteAsync(Guid connectionId, CancellationToken cancellationToken = default);
}
