namespace Allalin.Security;

/// <summary>Checks a credential bundle before a store records it.</summary>
/// <remarks>
/// A connection is secured by what it carries, not by whether a store holds an entry for its id.
/// An empty entry would look like a configured one, so it is refused: "not secured" means "no
/// credential was ever recorded", exactly.
/// </remarks>
internal static class CredentialValues
{
    /// <summary>
    /// Used both as the exception message and as the reason an empty bundle is refused.
    /// </summary>
    public const string EmptyMessage =
        "A Connection with no credential values has nothing to store, and an empty entry " +
        "would look like a configured one.";

    /// <summary>
    /// A defensive copy, so caller mutation cannot change what was stored.
    /// </summary>
    public static Dictionary<string, string> Copy(
        IReadOnlyDictionary<string, string> values, string? parameterName)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An empty bundle throws, so a stored entry always carries at least one value.
        if (values.Count == 0) throw new ArgumentException(EmptyMessage, parameterName);

        // Ordinal keys: "User" and "user" are kept as two distinct credentials.
        var copy = new Dictionary<string, string>(values.Count, StringComparer.Ordinal);
        foreach (var (key, raw) in values)
        {
            // The key is reported under the bundle's parameter name, not under "key".
            ArgumentException.ThrowIfNullOrWhiteSpace(key, parameterName);
            // Only null is refused. An empty string is kept as a value.
            if (raw is null)
                throw new ArgumentException($"Credential \"{key}\" has no value.", parameterName);

            copy[key] = raw;
        }
        return copy;
    }
}
