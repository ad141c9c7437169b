using System.Security.Cryptography;

namespace Allalin.Security;

/// <summary>
/// Holds this device's own identity in the application's encrypted vault, generating it the
/// first time it is needed.
/// </summary>
/// <remarks>
/// This is the only place that reads the private keys out of the vault: every other type in this
/// project works with <see cref="DevicePublicIdentity"/>, and what comes out of here is used in
/// place — signed over, agreed against — rather than returned to the caller.
/// </remarks>
public sealed class DeviceIdentityStore : IDisposable, IAsyncDisposable
{
    /// <summary>The one entry this store keeps, at a fixed identifier.</summary>
    public static readonly Guid EntryId = new("01a0c0de-5e55-7000-8000-00000000a002");

    private readonly ICredentialStore _vault;
    private readonly TimeProvider _clock;
    /// <summary>
    /// One gate serialises every load, create, rotation and forget, so two first uses cannot each
    /// generate and save a different identity.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);
    private DeviceIdentity? _identity;
    private bool _disposed;

    public DeviceIdentityStore(ICredentialStore vault, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(vault);
        _vault = vault;
        _clock = clock ?? TimeProvider.System;
    }

    public Task<DevicePublicIdentity> GetPublicIdentityAsync(CancellationToken cancellationToken = default)
    {
        return UseAsync(static identity => identity.Public, cancellationToken);
    }

    public Task<byte[]> SignAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        // The signature is made while the gate is held, so a concurrent rotation cannot swap keys
        // mid-signature.
        return UseAsync(identity => identity.Sign(data.Span), cancellationToken);
    }

    /// <summary>The public identity and a signature over <paramref name="data"/>, from one consistent read.</summary>
    internal Task<(DevicePublicIdentity Identity, byte[] Signature)> SignAsIdentityAsync(
        ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        // Public identity and signature come from the same instance, so the signature always
        // verifies against the identity returned with it.
        return UseAsync(identity => (identity.Public, identity.Sign(data.Span)), cancellationToken);
    }

    /// <summary>
    /// The symmetric key shared with the device in <paramref name="peer"/>, for a given
    /// <paramref name="context"/> — derived via ECDH and HKDF, and only in memory.
    /// </summary>
    /// <remarks>
    /// <paramref name="context"/> must distinguish every place this is used: deriving the same
    /// key twice for two different purposes is the usual way a shared key's confidentiality
    /// fails, not the cryptography itself.
    /// </remarks>
    public Task<byte[]> DeriveSharedKeyAsync(
        DevicePublicIdentity peer, ReadOnlyMemory<byte> context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(peer);
        return UseAsync(identity => identity.DeriveSharedKey(peer, context.Span), cancellationToken);
    }

    /// <summary>
    /// Re-keys this device: a new key pair on each half and a new signature chaining onto the old
    /// one, stored under the existing device id with the next version.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The old identity is replaced only once the new one has reached the vault successfully: a
    /// write that fails part way through rotating must not have left this store pointing at a key
    /// it never persisted.
    /// </para>
    /// <para>
    /// Whether a peer replaces its copy of this device's identity is not something rotation
    /// decides or even merely arranges: the chain is there for a peer to verify and something
    /// else — for example, both people comparing fingerprints — to decide.
    /// </para>
    /// </remarks>
    public async Task<DevicePublicIdentity> RotateKeysAsync(CancellationToken cancellationToken = default)
    {
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await LoadOrCreateWhileHeldAsync(cancellationToken).ConfigureAwait(false);
            var rotated = current.Rotate(_clock.GetUtcNow());
            try
            {
                // The new identity is saved before it replaces the old one in memory; if the save
                // throws, the store keeps using the old keys.
                await _vault.SaveAsync(EntryId, rotated.ToVaultValues(), cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                rotated.Dispose();
                throw;
            }

            _identity = rotated;
            // The old identity is disposed only after the swap, so nothing holding the gate can
            // still reach it.
            current.Dispose();
            return rotated.Public;
        }
        finally
        {
            _sync.Release();
        }
    }

    /// <summary>
    /// Drops this store's copy of the identity without touching the vault: the next operation
    /// reloads whatever the vault now holds.
    /// </summary>
    public async Task ForgetAsync()
    {
        try
        {
            // A forget racing Dispose finds the gate already disposed and returns quietly; the
            // identity has gone with the store anyway.
            await _sync.WaitAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        try
        {
            _identity?.Dispose();
            _identity = null;
        }
        finally
        {
            _sync.Release();
        }
    }

    public void Dispose()
    {
        // The flag is not synchronised with the gate, so Dispose is meant to run once nothing else
        // is using the store.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _identity?.Dispose();
        _identity = null;
        _sync.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    public override string ToString() => "Device identity (redacted)";

    private async Task<T> UseAsync<T>(Func<DeviceIdentity, T> use, CancellationToken cancellationToken)
    {
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return use(await LoadOrCreateWhileHeldAsync(cancellationToken).ConfigureAwait(false));
        }
        finally
        {
            _sync.Release();
        }
    }

    private async Task EnterAsync(CancellationToken cancellationToken)
    {
        // Checking first turns use after disposal into ObjectDisposedException rather than a
        // failure from the disposed semaphore.
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<DeviceIdentity> LoadOrCreateWhileHeldAsync(CancellationToken cancellationToken)
    {
        if (_identity is not null)
        {
            return _identity;
        }

        IReadOnlyDictionary<string, string?>? values =
            await _vault.GetAsync(EntryId, cancellationToken).ConfigureAwait(false);
        if (values is not null)
        {
            // A damaged entry throws and is never replaced here, so an unreadable identity is
            // never silently regenerated under the same id.
            return _identity = DeviceIdentity.FromVaultValues(values);
        }

        // A new identity is created only when the vault holds no entry at all, never when the
        // entry is present but unreadable.
        var created = DeviceIdentity.CreateNew(_clock.GetUtcNow());
        try
        {
            await _vault.SaveAsync(EntryId, created.ToVaultValues(), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Not ref-counted, and nothing else has a reference to it yet.
            created.Dispose();
            throw;
        }

        // The new identity is cached only after it has been saved, so the store never hands out
        // keys the vault does not hold.
        return _identity = created;
    }
}
