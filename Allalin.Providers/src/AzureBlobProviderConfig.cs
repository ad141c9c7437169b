using System;
using System.Net;
using System.Linq;
using Azure.Storage;
using Azure.Storage.Blobs;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// The settings an Azure Blob Storage provider needs before it can reach a container: the storage
/// account, the account's key, and optionally a service URL for a compatible endpoint.
/// </summary>
/// <remarks>
/// <para>
/// The container itself is the root of the namespace, and <see cref="Connection.RootPath"/> names a
/// blob-name prefix under it, never the container.
/// </para>
/// <para>Construct it with <see cref="Create"/>, <see cref="ForAzurite"/>, or
/// <see cref="FromCredentials"/>; there is no usable public constructor, because a container cannot be
/// addressed without an account and this class decides whether the service URL already names that
/// account.</para>
/// </remarks>
public sealed class AzureBlobProviderConfig
{
    /// <summary>The Connection-credential key for the whole-account connection string.</summary>
    public const string ConnectionStringKey = "ConnectionString";

    /// <summary>The Connection-credential key for the account <i>name</i>.</summary>
    public const string AccountNameKey = "AccountName";

    /// <summary>The Connection-credential key for the account key. Secret.</summary>
    public const string AccountKeyKey = "AccountKey";

    /// <summary>The Connection-credential key for the container — the root of the namespace.</summary>
    public const string ContainerNameKey = "Container";

    /// <summary>The Connection-credential key for the blob service URL.</summary>
    public const string ServiceUrlKey = "ServiceUrl";

    /// <summary>
    /// The fixed account Azurite authenticates every request as. Not a secret: Microsoft documents it
    /// as the well-known emulator account, and the same pair ships in every Azurite example.
    /// </summary>
    public const string EmulatorAccountName = "devstoreaccount1";

    /// <summary>The key paired with <see cref="EmulatorAccountName"/>. Microsoft's fixed emulator key.</summary>
    public const string EmulatorAccountKey =
        "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

    /// <summary>The connection string Azurite resolves itself; no account and no URL are supplied.</summary>
    public const string EmulatorConnectionString = "UseDevelopmentStorage=true";

    /// <summary>Azurite's default blob endpoint — path-style, the account in the path.</summary>
    public const string DefaultEmulatorServiceUrl = "http://127.0.0.1:10000";

    /// <summary>
    /// Reached only through the factories, so every instance has passed the container, account and
    /// endpoint checks in Create.
    /// </summary>
    private AzureBlobProviderConfig(
        string? connectionString,
        string? accountName,
        string? accountKey,
        string containerName,
        string? serviceUrl
    )
    {
        ConnectionString = connectionString;
        AccountName = accountName;
        AccountKey = accountKey;
        ContainerName = containerName;
        ServiceUrl = serviceUrl;
    }

    /// <summary>
    /// The whole-account connection string — <c>DefaultEndpointsProtocol=…;AccountName=…;
    /// AccountKey=…</c>, or <c>UseDevelopmentStorage=true</c> for Azurite — or <c>null</c> when the
    /// account is supplied as a name and key. A connection string carries its own endpoint and, for
    /// Azurite, resolves itself, so <see cref="AccountKey"/> and <see cref="ServiceUrl"/> are not used
    /// to build the client when it is present.
    /// </summary>
    public string? ConnectionString { get; }

    /// <summary>The storage account name, or <c>null</c> when the account is carried by a connection string.</summary>
    public string? AccountName { get; }

    /// <summary>
    /// The storage account key, or <c>null</c> when the account is carried by a connection string.
    /// Secret: this is the credential, and it never appears in <see cref="ToString"/>.
    /// </summary>
    public string? AccountKey { get; }

    /// <summary>The container — the root of the namespace, above the Connection's blob prefix.</summary>
    public string ContainerName { get; }

    /// <summary>
    /// The blob service URL — for Azure itself, Azurite, or a compatible endpoint — or
    /// <c>null</c> for the public Azure endpoint. May carry the account in its path
    /// (<c>http://127.0.0.1:10000/devstoreaccount1</c>); when it does not, the account is appended
    /// (<c>{serviceUrl}/{accountName}</c>), which is what path-style compatible endpoints expect.
    /// </summary>
    public string? ServiceUrl { get; }

    /// <summary>Whether a whole-account connection string, rather than a name and key, carries the credential.</summary>
    public bool UsesConnectionString => ConnectionString is not null;

    /// <summary>
    /// Whether a custom blob service URL is supplied — Azure itself, Azurite, or a compatible endpoint
    /// — as opposed to connecting to the public Azure endpoint named by the account. Authentication is
    /// the same key-signed request either way; this only says <i>which</i> endpoint the request goes to.
    /// </summary>
    public bool IsCustomEndpoint => ServiceUrl is not null;

    /// <summary>
    /// Creates a configuration from explicit settings.
    /// </summary>
    /// <param name="containerName">The container; surrounding whitespace is removed.</param>
    /// <param name="connectionString">The whole-account connection string, or <c>null</c>.</param>
    /// <param name="accountName">The storage account name, or <c>null</c>.</param>
    /// <param name="accountKey">The storage account key, or <c>null</c>.</param>
    /// <param name="serviceUrl">
    /// The blob service URL, or <c>null</c> for the public Azure endpoint. May carry the account in
    /// its path; the account is appended when it does not.
    /// </param>
    /// <returns>The normalised configuration.</returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="containerName"/> is null, empty or contains a path separator; the account is
    /// neither a connection string nor a name-and-key pair; the named account and the connection
    /// string's own account disagree; the account key is not base64; the service URL is not an
    /// absolute http(s) URL; or the container cannot be addressed as written.
    /// </exception>
    public static AzureBlobProviderConfig Create(
        string containerName,
        string? connectionString = null,
        string? accountName = null,
        string? accountKey = null,
        string? serviceUrl = null
    )
    {
        // All inputs are normalised before any check, so a whitespace-only connection string or
        // account name counts as absent rather than as a value.
        var normalisedContainer = NormalizeContainerName(containerName);
        var normalisedConnectionString = NullIfBlank(connectionString);
        var normalisedAccountName = NullIfBlank(accountName);
        var normalisedServiceUrl = NormalizeServiceUrl(serviceUrl);

        // A connection string carries the whole account, so the name-and-key pair is demanded only
        // when it is absent.
        if (normalisedConnectionString is null)
        {
            if (normalisedAccountName is null)
            {
                throw new ArgumentException(
                    "An Azure Blob connection needs either a connection string or a "
                        + "storage account name and key. Supply 'ConnectionString', or both "
                        + "'AccountName' and 'AccountKey'.",
                    nameof(accountName)
                );
            }

            // The key is tested untrimmed: any non-empty string passes here, and a malformed one
            // is caught when the shared-key credential is built during the container check.
            if (string.IsNullOrEmpty(accountKey))
            {
                throw new ArgumentException(
                    "Credential 'AccountKey' is required alongside 'AccountName'. "
                        + "Supply 'ConnectionString' instead if this account is reached some "
                        + "other way.",
                    nameof(accountKey)
                );
            }
        }

        // The key is kept only when non-empty, so an empty key is stored as null and never reaches
        // the credential as an empty string.
        var configuration = new AzureBlobProviderConfig(
            normalisedConnectionString,
            normalisedAccountName,
            string.IsNullOrEmpty(accountKey) ? null : accountKey,
            normalisedContainer,
            normalisedServiceUrl
        );
        // The container check runs first because it builds the client, which also surfaces a bad
        // account key or connection string as an ArgumentException before the agreement check
        // builds a client again.
        configuration.VerifyTheContainerResolves();
        // Runs only when both a connection string and an account name were given; the connection
        // string is what the client uses, so a mismatch is refused rather than silently ignored.
        configuration.VerifyTheConnectionStringAgreesWithTheStatedAccount();
        return configuration;
    }

    /// <summary>Convenience factory that targets the local Azurite emulator's fixed account and key, so the Azure Blob flow can be exercised without a real storage account.</summary>
    /// <remarks>Azurite authenticates every request as the well-known <c>devstoreaccount1</c> account with a fixed, public key, so the container is the only thing the caller must supply. Without a serviceUrl the emulator's development connection string is used; pass serviceUrl only to point at a different local endpoint.</remarks>
    /// <param name="containerName">The container to use on the emulator.</param>
    /// <param name="serviceUrl">Optional blob endpoint override.</param>
    /// <returns>A configuration targeting the emulator's fixed account under the given container.</returns>
    public static AzureBlobProviderConfig ForAzurite(string containerName, string? serviceUrl = null)
    {
        // The URL is normalised here as well as in Create so that a blank override falls through
        // to the development connection string instead of an empty endpoint.
        var normalisedServiceUrl = NormalizeServiceUrl(serviceUrl);
        if (normalisedServiceUrl is not null)
        {
            // An explicit endpoint needs the fixed emulator name and key, because the development
            // connection string names no URL of its own.
            return Create(
                containerName,
                accountName: EmulatorAccountName,
                accountKey: EmulatorAccountKey,
                serviceUrl: normalisedServiceUrl
            );
        }

        return Create(containerName, connectionString: EmulatorConnectionString);
    }

    /// <summary>
    /// Builds a configuration from a Connection's credentials.
    /// </summary>
    /// <param name="credentials">The Connection's credentials.</param>
    /// <returns>The normalised configuration.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="credentials"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// The credentials are for another provider; the container is absent (the Connection's
    /// <see cref="Connection.RootPath"/> names a blob prefix and never names the container); or the
    /// remaining settings fail the checks in <see cref="Create"/>.
    /// </exception>
    public static AzureBlobProviderConfig FromCredentials(ProviderCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        if (credentials.ProviderType != ProviderType.AzureBlob)
        {
            throw new ArgumentException(
                $"Expected {nameof(ProviderType)}.{nameof(ProviderType.AzureBlob)} credentials "
                    + $"but got {credentials.ProviderType}.",
                nameof(credentials)
            );
        }

        // Missing keys leave these null, and Create treats null and blank alike, so absent and
        // empty credentials behave the same.
        credentials.TryGetValue(ConnectionStringKey, out var connectionString);
        credentials.TryGetValue(AccountNameKey, out var accountName);
        credentials.TryGetValue(AccountKeyKey, out var accountKey);
        credentials.TryGetValue(ServiceUrlKey, out var serviceUrl);

        return Create(
            ResolveContainerName(credentials),
            connectionString,
            accountName,
            accountKey,
            serviceUrl
        );
    }

    /// <summary>
    /// Builds the SDK's shared-key credential from the account name and key — the signature every
    /// request this configuration issues carries.
    /// </summary>
    /// <returns>A shared-key credential for <see cref="AccountName"/>.</returns>
    /// <exception cref="InvalidOperationException">
    /// <see cref="UsesConnectionString"/> holds: a connection string carries its own account key and
    /// the client is built from <see cref="CreateClient"/>, so no separate credential exists.
    /// </exception>
    public StorageSharedKeyCredential CreateSharedKeyCredential()
    {
        // With a connection string, AccountName and AccountKey may be null, so the null-forgiving
        // dereferences below hold only past this guard.
        if (UsesConnectionString)
        {
            throw new InvalidOperationException(
                "This Azure Blob configuration authenticates with a connection string, so it "
                    + "has no separate shared key credential. Build the client with CreateClient "
                    + "instead."
            );
        }

        // The SDK decodes the key as base64 here; a FormatException is rethrown as
        // ArgumentException so configuration errors share one exception type.
        try
        {
            return new StorageSharedKeyCredential(AccountName!, AccountKey!);
        }
        catch (FormatException)
        {
            throw new ArgumentException(
                "Credential 'AccountKey' is not a valid base64 storage account key. Azure "
                    + "storage account keys are base64 text; copy it from the account's access "
                    + "keys."
            );
        }
    }

    /// <summary>
    /// The URI the blob service client addresses: the stated <see cref="ServiceUrl"/> with the
    /// account appended where it does not already name it, or
    /// <c>https://{accountName}.blob.core.windows.net</c> for the public Azure endpoint.
    /// </summary>
    /// <returns>The blob service endpoint URI.</returns>
    /// <exception cref="InvalidOperationException">
    /// <see cref="UsesConnectionString"/> holds: the connection string carries its own blob endpoint
    /// (Azurite's carries none and resolves locally), so Allalin does not second-guess it.
    /// </exception>
    public Uri CreateBlobServiceUri()
    {
        if (UsesConnectionString)
        {
            throw new InvalidOperationException(
                "This Azure Blob configuration authenticates with a connection string, which "
                    + "carries its own blob endpoint. Build the client with CreateClient instead."
            );
        }

        if (ServiceUrl is null)
        {
            return new Uri($"https://{AccountName}.blob.core.windows.net");
        }

        var endpoint = new Uri(ServiceUrl);
        if (AlreadyNamesTheAccount(endpoint) == false)
        {
            return new Uri($"{ServiceUrl.TrimEnd('/')}/{AccountName}");
        }

        return endpoint;
    }

    /// <summary>
    /// Builds the blob service client behind this configuration.
    /// </summary>
    /// <returns>A configured <see cref="BlobServiceClient"/>.</returns>
    /// <exception cref="ArgumentException">A supplied connection string is not usable.</exception>
    public BlobServiceClient CreateClient()
    {
        // The SDK would otherwise drop the slash that ends a folder's marker blob ("docs/"), and
        // write and delete a file of the folder's own name instead.
        var options = new BlobClientOptions { TrimBlobNameSlashes = false };
        if (UsesConnectionString)
        {
            // Only FormatException is translated; other failures from the SDK constructor
            // propagate as they are.
            try
            {
                return new BlobServiceClient(ConnectionString!, options);
            }
            catch (FormatException)
            {
                throw new ArgumentException(
                    "Credential 'ConnectionString' is not a usable Azure storage connection "
                        + "string. Copy it from the storage account's access keys, or use "
                        + "'UseDevelopmentStorage=true' for the local Azurite emulator."
                );
            }
        }

        // Both helpers are reached only after the connection-string branch above, so neither
        // throws its InvalidOperationException here.
        return new BlobServiceClient(CreateBlobServiceUri(), CreateSharedKeyCredential(), options);
    }

    /// <summary>
    /// Builds the container client behind this configuration — the namespace this provider is
    /// rooted in.
    /// </summary>
    public BlobContainerClient CreateContainerClient() =>
        CreateClient().GetBlobContainerClient(ContainerName);

    /// <summary>Diagnostic text — the container, the account and the endpoint kind, never a key or a connection string.</summary>
    public override string ToString() =>
        $"{nameof(AzureBlobProviderConfig)} {{ "
        + $"{nameof(ContainerName)} = {ContainerName}, "
        + $"{nameof(AccountName)} = {AccountName ?? "(from connection string)"}, "
        + $"{nameof(ServiceUrl)} = {ServiceUrl ?? "(none)"}, "
        + $"{nameof(UsesConnectionString)} = {UsesConnectionString}, "
        + $"{nameof(AccountKey)} = [redacted], "
        + $"{nameof(ConnectionString)} = [redacted] }}";

    private void VerifyTheConnectionStringAgreesWithTheStatedAccount()
    {
        if (!UsesConnectionString || AccountName is null)
        {
            return;
        }

        // An empty carried name, as can happen when the SDK cannot read one from the string, is
        // not treated as a disagreement.
        var carried = CreateClient().AccountName;
        if (string.IsNullOrEmpty(carried) == false &&
            string.Equals(carried, AccountName, StringComparison.OrdinalIgnoreCase) == false)
        {
            throw new ArgumentException(
                $"Credential '{ConnectionStringKey}' is for storage account "
                    + $"'{carried}' but '{AccountNameKey}' says '{AccountName}'. Supply one or "
                    + $"the other, or correct whichever is wrong — the connection string is what would be "
                    + $"used."
            );
        }
    }

    // When the endpoint does not carry the account in its path, the Azure SDK may read the first
    // path segment as the account and the container name comes back different from the one stated.
    // Rather than mis-address a container in silence, the misconfiguration stops here, at the point
    // it was supplied, with the fix named.
    private void VerifyTheContainerResolves()
    {
        // Building the container client exercises the whole client path, so every credential
        // problem shows up at configuration time.
        BlobContainerClient container;
        try
        {
            container = CreateContainerClient();
        }
        catch (ArgumentException)
        {
            // ArgumentExceptions already carry a specific message, so they pass through unwrapped
            // instead of being folded into the generic one below.
            throw;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new ArgumentException(
                $"Azure Blob container '{ContainerName}' could not be addressed from this "
                    + $"configuration ({exception.GetType().Name})."
            );
        }

        // The name the SDK parses back from the URI must equal the stated one exactly; any
        // difference means the URI was read with the container in the account position.
        if (string.Equals(container.Name, ContainerName, StringComparison.Ordinal) == false)
        {
            throw new ArgumentException(
                $"Azure Blob endpoint '{ServiceUrl}' does not carry the storage account in its path, "
                    + $"so the Azure SDK read container '{ContainerName}' as the account name instead. Give "
                    + $"the endpoint an explicit port (Azurite's is 10000, as in "
                    + $"'{DefaultEmulatorServiceUrl}'), or supply a connection string with an explicit "
                    + $"BlobEndpoint."
            );
        }
    }

    // A path-carrying endpoint already names the account (`http://127.0.0.1:10000/devstoreaccount1`);
    // appending it a second time would sign one URL and send another.
    private bool AlreadyNamesTheAccount(Uri endpoint)
    {
        // Any path segment equal to the account counts, compared case-insensitively as account
        // names are lower-case.
        if (endpoint.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(segment =>
                string.Equals(segment, AccountName, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // An IP endpoint names no account in its host; a virtual-hosted one carries it as the first
        // label.
        if (IPAddress.TryParse(endpoint.Host, out _))
        {
            // Without this guard the first octet of an IP host would be compared as if it were an
            // account label.
            return false;
        }

        // For a virtual-hosted endpoint such as acme.blob.core.windows.net the first label "acme"
        // is compared with the account.
        var firstLabel = endpoint.Host.Split('.').FirstOrDefault();
        return firstLabel is not null &&
               string.Equals(firstLabel, AccountName, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeContainerName(string containerName)
    {
        if (string.IsNullOrWhiteSpace(containerName))
        {
            throw new ArgumentException("An Azure Blob container name is required.", nameof(containerName));
        }

        // Trimmed before the separator check so the stored name and the name checked against the
        // SDK's parse are the same string.
        var normalised = containerName.Trim();

        // A container name is a single name; a blob prefix belongs to the Connection's root path.
        if (normalised.Contains('/', StringComparison.Ordinal) ||
            normalised.Contains('\\', StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "An Azure Blob container name must not contain '/' or '\\'; got "
                    + $"'{normalised}'. Pass the container only — a blob prefix is not part of this "
                    + "config.",
                nameof(containerName)
            );
        }

        return normalised;
    }

    private static string? NormalizeServiceUrl(string? serviceUrl)
    {
        if (string.IsNullOrWhiteSpace(serviceUrl))
        {
            return null;
        }

        var normalised = serviceUrl.Trim();
        // Only http and https are accepted; a relative URL or another scheme is refused here
        // rather than failing inside the SDK.
        if (Uri.TryCreate(normalised, UriKind.Absolute, out var endpoint) == false ||
            (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException(
                $"An Azure Blob service URL must be an absolute http or https URL; got '{normalised}'.",
                nameof(serviceUrl)
            );
        }

        return normalised;
    }

    // The Connection's root path is a prefix below the container, never the container itself, so the
    // container must come from its own credential; the exception says so.
    private static string ResolveContainerName(ProviderCredentials credentials)
    {
        if (credentials.TryGetValue(ContainerNameKey, out var stated) && string.IsNullOrWhiteSpace(stated) == false)
        {
            // The stated value is returned untrimmed; NormalizeContainerName in Create trims it.
            return stated!;
        }

        throw new ArgumentException(
            $"No Azure Blob container: credential '{ContainerNameKey}' was not supplied. "
                + "Unlike the S3 module, the Connection's root path is a blob prefix and never "
                + "names the container.",
            nameof(credentials)
        );
    }

    /// <summary>
    /// Trimming here means a stored value never carries surrounding whitespace.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
