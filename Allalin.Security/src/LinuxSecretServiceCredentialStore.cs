using System.Text.Json;
using System.Text.Json.Serialization;

namespace Allalin.Security;

/// <summary>
/// Connection credentials kept in the Linux desktop's keyring, through the Secret Service.
/// </summary>
/// <remarks>
/// A connection's values are kept together as one JSON entry, found by the service name and the
/// connection id. The keyring has no size cap worth chunking for, so unlike
/// <see cref="NativeCredentialStore"/> there is only ever the one entry.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed partial class LinuxSecretServiceCredentialStore : ICredentialStore, IDisposable
{
    internal const string UnavailableMessage =
        "Allalin could not reach this computer's keyring. Unlock it, or check that a keyring is running, then try again.";

    private readonly string _service;
    private readonly string? _collection;
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private bool _disposed;

    /// <summary>
    /// Opens the store, checking that a Secret Service answers on the session bus.
    /// </summary>
    /// <param name="service">The name every entry is filed under.</param>
    /// <param name="collection">The keyring collection new entries go to; <see langword="null"/> for the default one.</param>
    /// <exception cref="SecretServiceException">No Secret Service could be reached.</exception>
    public LinuxSecretServiceCredentialStore(string service, string? collection)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(service);
        if (!SecretServiceKeyring.IsAvailable(out var detail))
        {
            throw new SecretServiceException(detail);
        }

        SecretServiceKeyring.Connect();
        _service = service;
        _collection = collection;
    }

    public Task SaveAsync(Guid connectionId, IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken = default)
    {
        RequireUsable(connectionId);
        var copy = CredentialValues.Copy(values, nameof(values));
        var payload = JsonSerializer.Serialize(copy, KeyringPayloadJson.Default.DictionaryStringString);
        return RunAsync(() =>
        {
            SecretServiceKeyring.Store(_service, connectionId.ToString("n"), _collection,
                $"Allalin connection {connectionId:n}", payload);
            return true;
        }, cancellationToken);
    }

    public Task<IReadOnlyDictionary<string, string>?> GetAsync(Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        RequireUsable(connectionId);
        return RunAsync<IReadOnlyDictionary<string, string>?>(() =>
        {
            var payload = SecretServiceKeyring.Lookup(_service, connectionId.ToString("n"));
            if (payload is null) return null;

            Dictionary<string, string>? values;
            try
            {
                values = JsonSerializer.Deserialize(payload, KeyringPayloadJson.Default.DictionaryStringString);
            }
            catch (JsonException)
            {
                values = null;
            }

            // An entry that is not a non-empty bundle is reported as unreadable, not as "nothing stored".
            if (values is null || values.Count == 0)
                throw new NativeSecretStoreException(NativeCredentialStore.UnreadableEntry(connectionId));
            return new Dictionary<string, string>(values, StringComparer.Ordinal);
        }, cancellationToken);
    }

    public Task<bool> DeleteAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        RequireUsable(connectionId);
        return RunAsync(() => SecretServiceKeyring.Clear(_service, connectionId.ToString("n")), cancellationToken);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _mutex.Dispose();
    }

    public override string ToString() => "Credential store: Secret Service.";

    /// <summary>One call at a time, on the thread pool; a keyring failure reads as an unavailable vault.</summary>
    private async Task<T> RunAsync<T>(Func<T> work, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await Task.Run(work, cancellationToken).ConfigureAwait(false);
        }
        catch (SecretServiceException failure)
        {
            throw new CredentialVaultUnavailableException(UnavailableMessage, failure);
        }
        finally
        {
            _mutex.Release();
        }
    }

    private void RequireUsable(Guid connectionId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (connectionId == Guid.Empty) throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
    }

    [JsonSerializable(typeof(Dictionary<string, string>))]
    private sealed partial class KeyringPayloadJson : JsonSerializerContext;
}
