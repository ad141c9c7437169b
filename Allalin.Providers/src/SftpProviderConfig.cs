using System.Globalization;
using Renci.SshNet;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>How an SFTP or SSH connection signs in.</summary>
public enum SftpAuthMethod
{
    /// <summary>
    /// Values start at 1, so a zero default is not a valid method.
    /// </summary>
    Password = 1,
    PrivateKey = 2,
}

/// <summary>
/// The settings an SFTP provider needs to reach a server: host, port, account and how it signs in.
/// </summary>
/// <remarks>
/// The directory to work in is the Connection's <see cref="Connection.RootPath"/> and is not carried
/// here. Build it with <see cref="FromCredentials"/>.
/// </remarks>
public sealed class SftpProviderConfig
{
    /// <summary>The port sshd listens on unless told otherwise.</summary>
    public const int DefaultPort = 22;

    private SftpProviderConfig(string host, int port, string username, SftpAuthMethod authMethod,
        string? password, string? privateKeyPath, string? privateKeyPassphrase)
    {
        Host = host;
        Port = port;
        Username = username;
        AuthMethod = authMethod;
        Password = password;
        PrivateKeyPath = privateKeyPath;
        PrivateKeyPassphrase = privateKeyPassphrase;
    }

    /// <summary>The server's host name or address.</summary>
    public string Host { get; }

    public int Port { get; }

    public string Username { get; }

    public SftpAuthMethod AuthMethod { get; }

    /// <summary>The password, under <see cref="SftpAuthMethod.Password"/>. Secret.</summary>
    public string? Password { get; }

    /// <summary>The full path of the private key file, under <see cref="SftpAuthMethod.PrivateKey"/>.</summary>
    public string? PrivateKeyPath { get; }

    /// <summary>The passphrase of an encrypted private key. Secret.</summary>
    public string? PrivateKeyPassphrase { get; }

    /// <summary>Builds a configuration from an SFTP Connection's credentials.</summary>
    /// <exception cref="ArgumentException">A required value is missing or malformed.</exception>
    public static SftpProviderConfig FromCredentials(ProviderCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        if (credentials.ProviderType != ProviderType.Sftp)
        {
            throw new ArgumentException($"Expected Sftp credentials but got {credentials.ProviderType}.", nameof(credentials));
        }

        var host = Value(credentials, nameof(Host))
            ?? throw new ArgumentException($"No SFTP host: credential '{nameof(Host)}' was not supplied.", nameof(credentials));
        if (DescribeHostProblem(host) is { } hostProblem)
        {
            throw new ArgumentException(hostProblem, nameof(credentials));
        }

        var port = DefaultPort;
        if (Value(credentials, nameof(Port)) is { } portText
            && (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535))
        {
            throw new ArgumentException($"Credential '{nameof(Port)}' must be a port from 1 to 65535; got '{portText}'.", nameof(credentials));
        }

        var username = Value(credentials, nameof(Username))
            ?? throw new ArgumentException($"No SFTP user: credential '{nameof(Username)}' was not supplied.", nameof(credentials));

        // A key path alone says how to sign in even where the method was not stored.
        var authMethod = Value(credentials, nameof(AuthMethod)) is { } method
            ? Enum.TryParse<SftpAuthMethod>(method, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed)
                ? parsed
                : throw new ArgumentException($"Credential '{nameof(AuthMethod)}' must be '{SftpAuthMethod.Password}' or '{SftpAuthMethod.PrivateKey}'; got '{method}'.", nameof(credentials))
            : Value(credentials, nameof(PrivateKeyPath)) is not null ? SftpAuthMethod.PrivateKey : SftpAuthMethod.Password;

        string? password = null, keyPath = null, passphrase = null;
        if (authMethod == SftpAuthMethod.Password)
        {
            password = credentials.TryGetValue(nameof(Password), out var given) && !string.IsNullOrEmpty(given)
                ? given
                : throw new ArgumentException($"Credential '{nameof(Password)}' is required to sign in with a password.", nameof(credentials));
        }
        else
        {
            keyPath = Value(credentials, nameof(PrivateKeyPath))
                ?? throw new ArgumentException($"Credential '{nameof(PrivateKeyPath)}' is required to sign in with a private key.", nameof(credentials));
            if (DescribePrivateKeyPathProblem(keyPath) is { } keyProblem)
            {
                throw new ArgumentException(keyProblem, nameof(credentials));
            }

            passphrase = credentials.TryGetValue(nameof(PrivateKeyPassphrase), out var secret) && !string.IsNullOrEmpty(secret) ? secret : null;
        }

        return new SftpProviderConfig(host.Trim(), port, username, authMethod, password, keyPath, passphrase);
    }

    /// <summary>Why <paramref name="host"/> is not a host name or address, or null when it is one.</summary>
    public static string? DescribeHostProblem(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        var trimmed = host.Trim();
        if (trimmed.Contains("://", StringComparison.Ordinal))
        {
            return $"Give the server's host name or address on its own, not a URL; got '{trimmed}'.";
        }

        if (trimmed.Contains('/') || trimmed.Contains('\\') || trimmed.Contains('@') || trimmed.Any(char.IsWhiteSpace))
        {
            return $"'{trimmed}' is not a host name or address. The user and the port have fields of their own.";
        }

        // A colon outside an IPv6 literal is a port pasted into the host.
        return trimmed.Count(c => c == ':') == 1
            ? $"Give the port in the Port field rather than after the host; got '{trimmed}'."
            : null;
    }

    /// <summary>Why <paramref name="path"/> is not a usable private key path, or null when it is one.</summary>
    public static string? DescribePrivateKeyPathProblem(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var trimmed = path.Trim();
        if (trimmed.StartsWith("-----", StringComparison.Ordinal) || trimmed.Contains('\n'))
        {
            return "This is the path to a private key file, but what was supplied looks like the key itself.";
        }

        return Path.IsPathFullyQualified(trimmed)
            ? null
            : $"The private key file must be a full path on this computer; got '{trimmed}'.";
    }

    /// <summary>What SSH.NET connects with: the server, the account and its one way of signing in.</summary>
    public ConnectionInfo CreateConnectionInfo()
    {
        AuthenticationMethod method = AuthMethod == SftpAuthMethod.Password
            ? new PasswordAuthenticationMethod(Username, Password!)
            : new PrivateKeyAuthenticationMethod(Username, PrivateKeyPassphrase is null
                ? new PrivateKeyFile(PrivateKeyPath!)
                : new PrivateKeyFile(PrivateKeyPath!, PrivateKeyPassphrase));
        return new ConnectionInfo(Host, Port, Username, method);
    }

    /// <summary>"host:port", as messages and the connection's status name the server.</summary>
    public string Server => $"{Host}:{Port.ToString(CultureInfo.InvariantCulture)}";

    public override string ToString() =>
        $"{nameof(SftpProviderConfig)} {{ {nameof(Host)} = {Host}, {nameof(Port)} = {Port}, {nameof(Username)} = {Username}, " +
        $"{nameof(AuthMethod)} = {AuthMethod}, {nameof(PrivateKeyPath)} = {PrivateKeyPath ?? "(none)"}, Secrets = [redacted] }}";

    private static string? Value(ProviderCredentials credentials, string key) =>
        credentials.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
}
