namespace Allalin.UI;

/// <summary>The secrets stored for one SSH connection: its password and its private key's passphrase,
/// either of which may be missing.</summary>
public sealed record SshStoredSecrets(string? Password, string? PrivateKeyPassphrase)
{
    /// <summary>Reads the two secrets out of the connection's stored entry.</summary>
    public static SshStoredSecrets From(IReadOnlyDictionary<string, string> stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        return new SshStoredSecrets(
            stored.GetValueOrDefault(nameof(Password)),
            stored.GetValueOrDefault(nameof(PrivateKeyPassphrase)));
    }

    /// <summary>Whether the stored entry signs in with a private key rather than a password.</summary>
    public static bool UsesPrivateKeyIn(IReadOnlyDictionary<string, string> stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        return stored.TryGetValue(ConnectionFieldCatalog.SshAuthMethodKey, out var method)
            && method == ConnectionFieldCatalog.SshPrivateKeyAuthValue;
    }
}
