using System.Security.Cryptography;
using System.Text;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>
/// Seals the upload session state kept in the database, with a key kept in the credential vault: a
/// session's handle lets whoever holds it write to the storage, so it is never stored in the clear.
/// </summary>
public sealed class UploadSessionProtector
{
    /// <summary>The vault entry the key is kept under. It names no Connection.</summary>
    internal static readonly Guid KeyEntry = new("5e55a0b1-0000-4000-8000-75706c6f6164");

    private const string KeyName = "upload-session-key";
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private readonly ICredentialStore _credentials;
    private readonly SemaphoreSlim _keyLock = new(1, 1);
    private byte[]? _key;

    public UploadSessionProtector(ICredentialStore credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        _credentials = credentials;
    }

    public async Task<string> ProtectAsync(string state, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(state);
        var key = await KeyAsync(create: true, cancellationToken).ConfigureAwait(false);

        var plain = Encoding.UTF8.GetBytes(state);
        var sealedBytes = new byte[NonceBytes + TagBytes + plain.Length];
        var nonce = sealedBytes.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key!, TagBytes);
        aes.Encrypt(nonce, plain, sealedBytes.AsSpan(NonceBytes + TagBytes), sealedBytes.AsSpan(NonceBytes, TagBytes));
        return Convert.ToBase64String(sealedBytes);
    }

    /// <summary>The state sealed by <see cref="ProtectAsync"/>, or null when it cannot be opened with the vault's key.</summary>
    public async Task<string?> UnprotectAsync(string protectedState, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(protectedState);
        var key = await KeyAsync(create: false, cancellationToken).ConfigureAwait(false);
        if (key is null)
            return null;

        try
        {
            var sealedBytes = Convert.FromBase64String(protectedState);
            var plain = new byte[sealedBytes.Length - NonceBytes - TagBytes];
            using var aes = new AesGcm(key, TagBytes);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceBytes), sealedBytes.AsSpan(NonceBytes + TagBytes), sealedBytes.AsSpan(NonceBytes, TagBytes), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or OverflowException or ArgumentException)
        {
            return null;
        }
    }

    private async Task<byte[]?> KeyAsync(bool create, CancellationToken cancellationToken)
    {
        if (_key is { } known)
            return known;

        await _keyLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_key is not null)
                return _key;

            var stored = await _credentials.GetAsync(KeyEntry, cancellationToken).ConfigureAwait(false);
            if (stored is not null && stored.TryGetValue(KeyName, out var encoded))
                return _key = Convert.FromBase64String(encoded);

            if (!create)
                return null;

            var key = RandomNumberGenerator.GetBytes(32);
            await _credentials.SaveAsync(KeyEntry, new Dictionary<string, string> { [KeyName] = Convert.ToBase64String(key) }, cancellationToken)
                .ConfigureAwait(false);
            return _key = key;
        }
        finally
        {
            _keyLock.Release();
        }
    }
}
