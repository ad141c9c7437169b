using System;
using System.Globalization;
using System.Linq;
using FluentFTP;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// The settings an FTP provider needs before it can dial a file server:
/// host, port, credentials, and how the control connection is encrypted.
/// </summary>
/// <remarks>
/// <para>
/// This is the <c>ProviderType.Ftp</c> analogue of <see cref="S3ProviderConfig"/>. The directory on
/// the server to work within is the Connection's <see cref="Connection.RootPath"/> and is <i>not</i>
/// carried here.
/// </para>
/// <para>
/// Construct it with <see cref="Create"/> or <see cref="FromCredentials"/>; there is no usable
/// public constructor, because a host and port cannot be addressed without first deciding how the
/// control connection is — or deliberately is not — encrypted.
/// </para>
/// </remarks>
public sealed class FtpProviderConfig
{
    /// <summary>The Connection-credential key for the remote server's host — a name or an address, never a URL.</summary>
    public const string HostKey = "Host";

    /// <summary>The Connection-credential key for the remote server's control port.</summary>
    public const string PortKey = "Port";

    /// <summary>The Connection-credential key for the username, omitted for an anonymous server.</summary>
    public const string UsernameKey = "Username";

    /// <summary>The Connection-credential key for the password. Secret.</summary>
    public const string PasswordKey = "Password";

    /// <summary>
    /// The Connection-credential key naming how the control connection is encrypted: <c>None</c>,
    /// <c>Explicit</c> or <c>Implicit</c>. Replaces the boolean <c>UseTls</c>, which could
    /// only ever describe two of the three.
    /// </summary>
    public const string EncryptionModeKey = "EncryptionMode";

    /// <summary>
    /// The superseded Connection-credential key for the same decision, still read by
    /// <see cref="FromCredentials"/> so a Connection saved before the enum existed keeps working:
    /// <c>true</c> reads as <see cref="FtpEncryption.Explicit"/>, <c>false</c> as
    /// <see cref="FtpEncryption.None"/>.
    /// </summary>
    public const string LegacyUseTlsKey = "UseTls";

    /// <summary>Allalin's default: explicit FTPS.</summary>
    public const FtpEncryption DefaultEncryptionMode = FtpEncryption.Explicit;

    /// <summary>The standard FTP control port (RFC 959).</summary>
    public const int DefaultControlPort = 21;

    /// <summary>The port implicit FTPS is conventionally served on. Not the default — explicit is.</summary>
    public const int ImplicitTlsPort = 990;

    /// <summary>The smallest TCP port a server can listen on.</summary>
    public const int MinimumPort = 1;

    /// <summary>The largest TCP port a server can listen on.</summary>
    public const int MaximumPort = 65535;

    /// <summary>The username sent to an anonymous FTP server.</summary>
    public const string AnonymousUsername = "anonymous";

    /// <summary>The password sent to an anonymous FTP server when none was given.</summary>
    public const string AnonymousPassword = "anonymous";

    private FtpProviderConfig(string host, int port, string? username, string? password, FtpEncryption encryptionMode)
    {
        Host = host;
        Port = port;
        Username = username;
        Password = password;
        EncryptionMode = encryptionMode;
    }

    /// <summary>
    /// The remote server's host — a DNS name or an IP address, and only that. No scheme, port,
    /// userinfo, or path; those have dedicated places (<see cref="Port"/>, <see cref="EncryptionMode"/>).
    /// </summary>
    public string Host { get; }

    /// <summary>
    /// The control port on <see cref="Host"/>. Defaults to <see cref="DefaultControlPort"/>
    /// (21) under none or explicit encryption and <see cref="ImplicitTlsPort"/> (990) under implicit
    /// encryption.
    /// </summary>
    public int Port { get; }

    /// <summary>
    /// The username, or <c>null</c> for an anonymous server. A blank username is normalised to
    /// <c>null</c> here rather than left to every caller.
    /// </summary>
    public string? Username { get; }

    /// <summary>
    /// The password, or <c>null</c> when none was given. The defaulting to <c>"anonymous"</c> lives in
    /// <see cref="CreateClient"/> rather than here, so a caller who supplies
    /// a real password keeps theirs.
    /// </summary>
    /// <remarks>
    /// <b>Secret.</b> This is the credential. It never appears in <see cref="ToString"/> and must not
    /// be logged by anything calling in.
    /// </remarks>
    public string? Password { get; }

    /// <summary>
    /// How the control connection is encrypted. Defaults to <see cref="DefaultEncryptionMode"/>
    /// (explicit).
    /// </summary>
    public FtpEncryption EncryptionMode { get; }

    /// <summary>Whether the username was omitted, which this provider uses to assume an anonymous server and use <see cref="AnonymousUsername"/>.</summary>
    public bool IsAnonymous => Username is null;

    /// <summary>Whether the control connection is encrypted at all.</summary>
    public bool IsEncrypted => EncryptionMode != FtpEncryption.None;

    /// <summary>
    /// Whether <see cref="Port"/> is the port <see cref="EncryptionMode"/> is conventionally served
    /// on — <see cref="DefaultControlPort"/> for explicit and none, <see cref="ImplicitTlsPort"/>
    /// for implicit.
    /// </summary>
    public bool IsOnItsDefaultPort => Port == DefaultPortFor(EncryptionMode);

    /// <summary>
    /// The conventional port for <paramref name="encryptionMode"/>: <see cref="ImplicitTlsPort"/>
    /// for <see cref="FtpEncryption.Implicit"/>, <see cref="DefaultControlPort"/> otherwise.
    /// </summary>
    public static int DefaultPortFor(FtpEncryption encryptionMode) =>
        encryptionMode switch
        {
            FtpEncryption.None or FtpEncryption.Explicit => DefaultControlPort,
            FtpEncryption.Implicit => ImplicitTlsPort,
            _ => throw new ArgumentOutOfRangeException(
                nameof(encryptionMode),
                encryptionMode,
                $"No default FTP port has been decided for that encryption mode."
            )
        };

    /// <summary>
    /// Creates a configuration from explicit settings.
    /// </summary>
    /// <param name="host">
    /// The remote server's host — a DNS name or an IP address, and only that; not a URL.
    /// </param>
    /// <param name="port">
    /// The control port, or <c>null</c> to take the conventional port for
    /// <paramref name="encryptionMode"/>: 990 for implicit FTPS, 21 for none or explicit.
    /// </param>
    /// <param name="username">
    /// The username, or <c>null</c> or blank for an anonymous server (a blank is normalised to
    /// <c>null</c> rather than persisted as an empty credential).
    /// </param>
    /// <param name="password">The password for <paramref name="username"/>, or <c>null</c>.</param>
    /// <param name="encryptionMode">
    /// How the control connection is encrypted, or <c>null</c> for explicit FTPS.
    /// </param>
    /// <returns>The normalised configuration.</returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="host"/> is null, empty, whitespace, or carries a scheme, a port, a path or
    /// whitespace.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="port"/> is outside [1, 65535], or <paramref name="encryptionMode"/> is not one
    /// of the values <see cref="FtpEncryption"/> names.
    /// </exception>
    public static FtpProviderConfig Create(
        string host,
        int? port = null,
        string? username = null,
        string? password = null,
        FtpEncryption? encryptionMode = null
    )
    {
        // The encryption mode is resolved before the port because the default port depends on it.
        var normalisedHost = NormalizeHost(host);
        var normalisedEncryptionMode = NormalizeEncryptionMode(encryptionMode);
        var normalisedUsername = NullIfBlank(username);
        // e.g. implicit encryption with no port gives 990; explicit or none gives 21.
        var normalisedPort = NormalizePort(port, normalisedEncryptionMode);

        return new FtpProviderConfig(
            normalisedHost,
            normalisedPort,
            normalisedUsername,
            string.IsNullOrEmpty(password) ? null : password,
            normalisedEncryptionMode
        );
    }

    /// <summary>
    /// Builds a configuration from a Connection's credentials.
    /// </summary>
    /// <param name="credentials">The Connection's credentials.</param>
    /// <returns>The normalised configuration.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="credentials"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// The credentials are for another provider, or a required value is invalid or out of range.
    /// </exception>
    public static FtpProviderConfig FromCredentials(ProviderCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        if (credentials.ProviderType != ProviderType.Ftp)
        {
            throw new ArgumentException(
                $"Expected {nameof(ProviderType)}.{nameof(ProviderType.Ftp)} credentials "
                    + $"but got {credentials.ProviderType}.",
                nameof(credentials)
            );
        }

        credentials.TryGetValue(UsernameKey, out var username);
        credentials.TryGetValue(PasswordKey, out var password);

        // The host is checked present here and validated in Create; a malformed port or mode name
        // throws before Create runs.
        return Create(
            ResolveHost(credentials),
            ResolvePort(credentials),
            username,
            password,
            ResolveEncryptionMode(credentials)
        );
    }

    /// <summary>
    /// Builds the FluentFTP client behind this configuration.
    /// </summary>
    /// <returns>A configured <see cref="AsyncFtpClient"/> (a real, disposable client).</returns>
    /// <remarks>
    /// The anonymous username and password are supplied explicitly here, which keeps
    /// <see cref="Username"/> <c>null</c> for an anonymous server rather than replaced by the value
    /// passed downstream. Data-connection encryption follows <see cref="IsEncrypted"/>, so
    /// <see cref="EncryptionMode"/> — not the server — decides.
    /// </remarks>
    public AsyncFtpClient CreateClient() =>
        new(
            Host,
            Username ?? AnonymousUsername,
            Password ?? AnonymousPassword,
            Port,
            CreateConfig(),
            logger: null
        );

    /// <summary>
    /// Builds just the <see cref="FtpConfig"/> this configuration uses — the part to unit-test
    /// without going through an <see cref="AsyncFtpClient"/>.
    /// </summary>
    public FtpConfig CreateConfig() => new()
    {
        EncryptionMode = ToFluentFtpEncryptionMode(EncryptionMode),
        DataConnectionEncryption = IsEncrypted,
        ValidateAnyCertificate = false,
        TimeConversion = FtpDate.UTC,
    };

    /// <summary>
    /// FluentFTP's own mode for <paramref name="encryptionMode"/> — Allalin's public term kept
    /// separate from the library's.
    /// </summary>
    private static FtpEncryptionMode ToFluentFtpEncryptionMode(FtpEncryption encryptionMode) =>
        encryptionMode switch
        {
            FtpEncryption.None => FtpEncryptionMode.None,
            FtpEncryption.Explicit => FtpEncryptionMode.Explicit,
            FtpEncryption.Implicit => FtpEncryptionMode.Implicit,
            _ => throw new ArgumentOutOfRangeException(
                nameof(encryptionMode),
                encryptionMode,
                "No FluentFTP encryption mode has been mapped for that encryption mode."
            )
        };

    /// <summary>Diagnostic text — host, port, username and encryption mode, never the password.</summary>
    public override string ToString() =>
        $"{nameof(FtpProviderConfig)} {{ "
        + $"{nameof(Host)} = {Host}, {nameof(Port)} = {Port}, "
        + $"{nameof(Username)} = {Username ?? "(anonymous)"}, {nameof(EncryptionMode)} = {EncryptionMode}, "
        + $"{nameof(Password)} = [redacted] }}";

    private static string NormalizeHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("An FTP host is required.", nameof(host));
        }

        var normalised = host.Trim();

        // A scheme, a port, or a path in the host have dedicated places below, and any one of them
        // is how a URL (ftp://server/dir, server:2121) gets passed where this expected a bare name
        // — caught here rather than left to fail as a confusing DNS or connect error later.
        if (normalised.Contains("://", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"An FTP host must be a host name or address rather than a URL; "
                    + $"got '{normalised}'. Pass the host on its own and set '{EncryptionModeKey}' to choose "
                    + "FTP or FTPS.",
                nameof(host)
            );
        }

        if (normalised.Contains(':', StringComparison.Ordinal))
        {
            // This checks the full normalised string, so an IPv6 literal such as 'fe80::1' is
            // refused as well. The port goes through `Port`.
            throw new ArgumentException(
                $"An FTP host must not carry a port; got '{normalised}'. Pass the host on "
                    + $"its own and give the port as '{PortKey}'.",
                nameof(host)
            );
        }

        if (normalised.Contains('/', StringComparison.Ordinal) ||
            normalised.Contains('\\', StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"An FTP host must not contain '/' or '\\'; got '{normalised}'. "
                    + "Pass the host only — a remote directory is the Connection's root path and not "
                    + "part of this config.",
                nameof(host)
            );
        }

        if (normalised.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException(
                $"An FTP host must not contain whitespace; got '{normalised}'.",
                nameof(host)
            );
        }

        return normalised;
    }

    private static int NormalizePort(int? port, FtpEncryption encryptionMode)
    {
        if (port is null)
        {
            return DefaultPortFor(encryptionMode);
        }

        // Checked only for an explicit port; a defaulted port comes from DefaultPortFor and is
        // always in range.
        if (port is < MinimumPort or > MaximumPort)
        {
            throw new ArgumentOutOfRangeException(
                nameof(port),
                port,
                $"An FTP port must be between {MinimumPort} and {MaximumPort}."
            );
        }

        return port.Value;
    }

    private static FtpEncryption NormalizeEncryptionMode(FtpEncryption? encryptionMode)
    {
        if (encryptionMode is null)
        {
            return DefaultEncryptionMode;
        }

        // A caller handing Create() an undefined value (deserialisation, reflection, a cast)
        // gets a clear error here rather than a wrong branch further down.
        if (!Enum.IsDefined(encryptionMode.Value))
        {
            throw new ArgumentOutOfRangeException(
                nameof(encryptionMode),
                encryptionMode,
                $"An FTP connection is encrypted one of {Enum.GetValues<FtpEncryption>().Length} "
                    + $"ways, and that is not one of them. Allalin never leaves the mode to chance, because "
                    + $"an unset one would send the password in the clear."
            );
        }

        return encryptionMode.Value;
    }

    private static string ResolveHost(ProviderCredentials credentials)
    {
        if (credentials.TryGetValue(HostKey, out var host) && string.IsNullOrWhiteSpace(host) == false)
        {
            return host!;
        }

        throw new ArgumentException(
            $"No FTP host: credential '{HostKey}' was not supplied.",
            nameof(credentials)
        );
    }

    private static int? ResolvePort(ProviderCredentials credentials)
    {
        if (credentials.TryGetValue(PortKey, out var value) == false || string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // NumberStyles.None refuses signs and separators, so "-21" or "2,121" is rejected; the
        // range check happens later in Create.
        if (int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) == false)
        {
            throw new ArgumentException(
                $"Credential '{PortKey}' must be a whole number between {MinimumPort} and "
                    + $"{MaximumPort}; got '{value}'.",
                nameof(credentials)
            );
        }

        return port;
    }

    // The enum's own key is read first; the older UseTls bool only when it is absent, so a
    // Connection that already has the new credential is never out-voted by a stale one.
    private static FtpEncryption ResolveEncryptionMode(ProviderCredentials credentials)
    {
        if (credentials.TryGetValue(EncryptionModeKey, out var value) && string.IsNullOrWhiteSpace(value) == false)
        {
            return ParseEncryptionModeName(value);
        }

        if (credentials.TryGetValue(LegacyUseTlsKey, out var legacy) && string.IsNullOrWhiteSpace(legacy) == false)
        {
            // The old boolean could not name implicit FTPS: `false` means no encryption at all.
            if (bool.TryParse(legacy.Trim(), out var useTls) == false)
            {
                throw new ArgumentException(
                    $"Credential '{LegacyUseTlsKey}' must be 'true' or 'false'; got '{legacy}'. It is "
                        + $"the older way of saying what '{EncryptionModeKey}' now says.",
                    nameof(credentials)
                );
            }

            // Only explicit FTPS can be produced from the legacy key; implicit needs
            // EncryptionModeKey.
            return useTls ? FtpEncryption.Explicit : FtpEncryption.None;
        }

        return DefaultEncryptionMode;
    }

    private static FtpEncryption ParseEncryptionModeName(string raw)
    {
        var trimmed = raw.Trim();
        // Names match case-insensitively, and numeric strings such as "1" are refused because only
        // enum names are compared.
        foreach (var candidate in Enum.GetValues<FtpEncryption>())
        {
            if (string.Equals(trimmed, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        throw new ArgumentException(
            $"Credential '{EncryptionModeKey}' must be one of '{FtpEncryption.None}', "
                + $"'{FtpEncryption.Explicit}' or '{FtpEncryption.Implicit}'; got '{trimmed}'.",
            nameof(raw)
        );
    }

    /// <summary>
    /// Only whitespace-only usernames become null; a username with surrounding spaces is kept,
    /// trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
