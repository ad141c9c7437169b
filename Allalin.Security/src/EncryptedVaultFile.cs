using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Allalin.Security;

/// <summary>
/// The on-disk format of Allalin's encrypted credential vault.
///
/// The plaintext is UTF-8 JSON of <c>{ connection-id-as-N-hex: { credential-name: value } }</c>, sealed with AES-256-GCM under a random 32-byte data key. The data key is wrapped in a primary slot, under a key derived from the master password by the algorithm the header records (or under a raw key when none is recorded). It is optionally also wrapped in a recovery slot, under a key derived from the Recovery Key with HKDF.
///
/// The header holds the magic bytes, the format version, the KDF descriptor, the salt, the slot directory, both slots and the content nonce. All of it is authenticated as additional data of the content. Each slot's wrapping also authenticates the header up to the first slot and the slot's ordinal, so a slot cannot be moved to the other position or to another vault's header.
/// </summary>
public static partial class EncryptedVaultFile
{
    /// <summary>The eight bytes the envelope opens with on disk.</summary>
    public const string MagicText = "STORIXVF";

    /// <summary>
    /// Format version 3: a random data key wrapped in a primary slot and an optional Recovery Key slot, with the key-derivation descriptor in the authenticated header. A file of any other version is refused.
    /// </summary>
    public const ushort CurrentFormatVersion = 3;

    /// <summary>The AES-256-GCM key length in bytes.</summary>
    public const int KeySizeBytes = 32;

    /// <summary>The KDF salt length in bytes.</summary>
    public const int SaltSizeBytes = 16;

    /// <summary>The GCM nonce length in bytes (96 bits).</summary>
    public const int NonceSizeBytes = 12;

    /// <summary>The GCM tag length in bytes. The full 128 bits, deliberately not a truncation.</summary>
    public const int TagSizeBytes = 16;

    /// <summary>The magic bytes' length on disk.</summary>
    public const int MagicSizeBytes = 8;

    /// <summary>The format version field's length on disk.</summary>
    public const int FormatVersionSizeBytes = 2;

    /// <summary>The KDF algorithm code's length on disk.</summary>
    public const int KdfAlgorithmSizeBytes = 2;

    /// <summary>The KDF time-cost parameter's length on disk.</summary>
    public const int KdfIterationsSizeBytes = 4;

    /// <summary>The Argon2id memory parameter's length on disk; zero for PBKDF2.</summary>
    public const int KdfMemorySizeBytes = 4;

    /// <summary>The Argon2id degree-of-parallelism parameter's length on disk; one for PBKDF2.</summary>
    public const int KdfParallelismSizeBytes = 2;

    /// <summary>The key-slot count's length on disk.</summary>
    public const int KeySlotsSizeBytes = 2;

    /// <summary>The key-derivation descriptor's length on disk: algorithm, parameters, salt.</summary>
    public const int KdfDescriptorSizeBytes =
        KdfAlgorithmSizeBytes + KdfIterationsSizeBytes + KdfMemorySizeBytes + KdfParallelismSizeBytes + SaltSizeBytes;

    /// <summary>One wrapped slot's length on disk: nonce, wrapped data key, tag.</summary>
    public const int WrappedKeySizeBytes = NonceSizeBytes + KeySizeBytes + TagSizeBytes;

    /// <summary>The authenticated header's length on disk.</summary>
    public const int HeaderSizeBytes = 172;

    /// <summary>The smallest file that can be a Allalin credential vault: the whole envelope around an empty plaintext.</summary>
    public const int MinimumFileSizeBytes = HeaderSizeBytes + TagSizeBytes;

    /// <summary>The suffix of the temporary file a save is assembled in before it replaces the vault.</summary>
    public const string NewFileSuffix = ".allalin-new";

    /// <summary>
    /// Retries for the swap on Windows, where another process holding the target open can make a
    /// replace fail briefly.
    /// </summary>
    private const int ReplaceAttemptsOnWindows = 5;

    /// <summary>
    /// The refusal for a vault file whose authentication does not verify. A wrong password or key and an edited file are deliberately one message, so the two cannot be told apart.
    /// </summary>
    public const string TamperedMessage =
        "This credential vault file did not pass its authentication check, so either the master password is wrong, the key is wrong, or "
        + "the file has been edited or damaged since Allalin wrote it. Nothing in it has been decrypted.";

    /// <summary>The refusal when a Recovery Key does not open the vault, for the same reason <see cref="TamperedMessage"/> is one string.</summary>
    public const string WrongRecoveryKeyMessage =
        "That Recovery Key did not open this credential vault file, so either it belongs to a different vault, it was mistyped, or the file has "
        + "been edited since Allalin wrote it. Nothing in it has been decrypted.";

    /// <summary>The refusal when Recovery was asked of a password-only vault.</summary>
    public const string NoRecoveryKeyMessage =
        "This credential vault file was not created with a Recovery Key, so the master password is the only thing that opens it.";

    /// <summary>The refusal for a file that decrypted but is not what Allalin writes: not UTF-8, or JSON with the wrong shape.</summary>
    public const string UnreadableContentsMessage =
        "This credential vault file decrypted correctly but does not hold what Allalin writes, so its credentials cannot be read back.";

    /// <summary>
    /// The refusal on a platform where <see cref="AesGcm.IsSupported"/> is false. Every entry point checks it and throws this rather than a bare <see cref="PlatformNotSupportedException"/>.
    /// </summary>
    public const string UnsupportedPlatformMessage =
        "This platform has no AES-GCM implementation, so Allalin cannot open its own encrypted credential vault file here.";

    /// <summary>The key slot wrapping the data key under the password-derived or raw key.</summary>
    private const ushort PrimarySlotFlag = 1;

    /// <summary>The Recovery Key slot.</summary>
    private const ushort RecoverySlotFlag = 2;

    /// <summary>Every key-slot bit this build knows; anything else is a version this one can neither open nor safely rewrap.</summary>
    private const ushort KnownSlotFlags = PrimarySlotFlag | RecoverySlotFlag;

    /// <summary>
    /// Header layout, in little-endian: magic 0–7, version 8–9, algorithm 10–11, iterations 12–15,
    /// memory 16–19, parallelism 20–21, salt 22–37, slot flags 38–39, primary slot 40–99, recovery
    /// slot 100–159, nonce 160–171. Then the tag at 172–187 and the ciphertext from 188.
    /// </summary>
    private const int MagicOffset = 0;
    private const int FormatVersionOffset = 8;
    private const int KdfAlgorithmOffset = 10;
    private const int KdfIterationsOffset = 12;
    private const int KdfMemoryOffset = KdfAlgorithmOffset + KdfAlgorithmSizeBytes + KdfIterationsSizeBytes;
    private const int KdfParallelismOffset = KdfMemoryOffset + KdfMemorySizeBytes;
    private const int SaltOffset = KdfParallelismOffset + KdfParallelismSizeBytes;
    private const int KeySlotsOffset = SaltOffset + SaltSizeBytes;
    private const int PrimarySlotOffset = KeySlotsOffset + KeySlotsSizeBytes;
    private const int RecoverySlotOffset = PrimarySlotOffset + WrappedKeySizeBytes;
    private const int NonceOffset = RecoverySlotOffset + WrappedKeySizeBytes;
    /// <summary>
    /// TagOffset works out to 172, which equals HeaderSizeBytes. That equality is what makes the
    /// header end exactly where the tag begins.
    /// </summary>
    private const int TagOffset = NonceOffset + NonceSizeBytes;
    /// <summary>
    /// At 188, this equals MinimumFileSizeBytes: a vault with an empty plaintext is exactly the
    /// header plus the tag.
    /// </summary>
    private const int CiphertextOffset = TagOffset + TagSizeBytes;

    /// <summary>The header up to the first slot plus the slot ordinal: a wrapping's additional data.</summary>
    private const int WrapAssociatedDataSizeBytes = PrimarySlotOffset + 1;

    /// <summary>
    /// Chooses the temporary file name during atomic saves.
    /// </summary>
    internal static readonly AsyncLocal<string?> TemporaryPathOverride = new();

    /// <summary>
    /// These are the same eight ASCII bytes as MagicText. The file must start with them, or
    /// RequireEnvelope refuses it.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "STORIXVF"u8;

    /// <summary>
    /// The HKDF info string ties the derived key to recovery-slot wrapping. Changing it would stop
    /// every existing Recovery Key from opening its vault.
    /// </summary>
    private static ReadOnlySpan<byte> RecoveryKeyPurpose => "allalin credential vault recovery key v1"u8;

    /// <summary>Creates a 32-byte key from the operating system's CSPRNG.</summary>
    public static byte[] CreateKey() => RandomNumberGenerator.GetBytes(KeySizeBytes);

    /// <summary>
    /// Seals credentials under a master password with the default key-derivation parameters for a new vault, and returns the file with its one-time Recovery Key.
    /// </summary>
    public static NewVault Create(IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials, string masterPassword)
        => Create(credentials, masterPassword, VaultKdfParameters.CreateForNewVault());

    /// <summary>
    /// Seals credentials under a master password with caller-supplied key-derivation parameters, and returns the file with its one-time Recovery Key.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="keyDerivation"/> is <c>null</c>.</exception>
    public static NewVault Create(IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials, string masterPassword, VaultKdfParameters keyDerivation)
    {
        ArgumentNullException.ThrowIfNull(keyDerivation);

        // The Recovery Key is created first so that the catch below can dispose it. If derivation
        // or sealing throws, no undisposed key escapes. On success, ownership passes to the
        // returned NewVault.
        var recoveryKey = RecoveryKey.Create();
        try
        {
            var passwordKey = VaultKeyDerivation.DeriveKey(masterPassword, keyDerivation);
            var dataKey = CreateKey();
            try
            {
                var file = Seal(credentials, keyDerivation, passwordKey, recoveryKey.Key, dataKey);
                return new NewVault(file, recoveryKey);
            }
            finally
            {
                // The derived password key and the data key are cleared whether or not sealing
                // succeeds. Only the sealed file and the Recovery Key leave this method.
                CryptographicOperations.ZeroMemory(passwordKey);
                CryptographicOperations.ZeroMemory(dataKey);
            }
        }
        catch
        {
            recoveryKey.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Seals a credential document under a 32-byte key, recording no key derivation.
    /// </summary>
    /// <param name="credentials">The user's decrypted, per-connection credentials, keyed by connection id.</param>
    /// <param name="key">A 32-byte key the administrator or Allalin generated.</param>
    /// <exception cref="ArgumentNullException"><paramref name="credentials"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException"><paramref name="key"/> is not 32 bytes, or the document contains an empty connection id or a connection with no credentials.</exception>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    public static byte[] Protect(IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials, ReadOnlySpan<byte> key)
        => Protect(credentials, key, VaultKdfParameters.None);

    /// <summary>
    /// Seals a credential document with its data key wrapped under a 32-byte key, recording the key-derivation parameters that produced <paramref name="key"/> from the master password.
    /// </summary>
    /// <param name="credentials">The user's decrypted, per-connection credentials, keyed by connection id.</param>
    /// <param name="key">A 32-byte generated key, or a password-derived key whose <paramref name="keyDerivation"/> reconstructs it.</param>
    /// <param name="keyDerivation">The algorithm, cost parameters and salt recorded in the authenticated header; <see cref="VaultKdfParameters.None"/> records that there are none.</param>
    /// <exception cref="ArgumentNullException"><paramref name="credentials"/> or <paramref name="keyDerivation"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException"><paramref name="key"/> is not 32 bytes, or the document contains an empty connection id or a connection with no credentials.</exception>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    public static byte[] Protect(
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials,
        ReadOnlySpan<byte> key,
        VaultKdfParameters keyDerivation)
    {
        ArgumentNullException.ThrowIfNull(keyDerivation);

        var dataKey = CreateKey();
        try
        {
            // An empty Recovery Key span makes Seal write only the primary slot and set the slot
            // flags to 1.
            return Seal(credentials, keyDerivation, key, recoveryKey: ReadOnlySpan<byte>.Empty, dataKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    /// <summary>
    /// Seals a credential document under a master password with the default key-derivation parameters for a new vault, without a Recovery Key.
    /// </summary>
    public static byte[] Protect(
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials,
        string masterPassword)
    {
        var keyDerivation = VaultKdfParameters.CreateForNewVault();
        var passwordKey = VaultKeyDerivation.DeriveKey(masterPassword, keyDerivation);
        try
        {
            return Protect(credentials, passwordKey, keyDerivation);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordKey);
        }
    }

    /// <summary>
    /// Opens a vault file with the key its primary slot is wrapped under and returns the credentials it holds, keyed by connection id.
    /// </summary>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    /// <exception cref="ArgumentException"><paramref name="key"/> is not 32 bytes.</exception>
    /// <exception cref="EncryptedVaultFileException">
    /// The file is malformed, of a format version this build does not understand, its contents are not a vault, or an authentication tag does not verify.
    /// </exception>
    public static IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> Unprotect(ReadOnlySpan<byte> file, ReadOnlySpan<byte> key)
    {
        // The order is platform, then key length, then envelope. Argument errors surface before
        // any file parsing.
        RequireAesGcm();
        RequireKey(key, nameof(key));
        RequireEnvelope(file);

        // A wrong key fails here, at the slot tag, before any content bytes are decrypted.
        var dataKey = UnwrapDataKey(file, VaultKeySlot.Primary, key, TamperedMessage);
        try
        {
            return OpenContents(file, dataKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    /// <summary>
    /// Opens a vault file with its master password and returns the credentials it holds, keyed by connection id.
    ///
    /// The password is stretched by the algorithm and cost parameters the file records. A wrong password derives a different key, which fails the slot's tag like an altered file, so both report <see cref="TamperedMessage"/>.
    /// </summary>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    /// <exception cref="EncryptedVaultFileException">
    /// The file is malformed, of a format version this build does not understand, records a derivation it cannot perform, its contents are not a vault, or an authentication tag does not verify.
    /// </exception>
    public static IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> Unprotect(ReadOnlySpan<byte> file, string masterPassword)
    {
        // The header is parsed and the password stretched by the file's own parameters before any
        // decryption. A malformed descriptor fails here.
        var passwordKey = DerivePrimaryKey(file, masterPassword);
        try
        {
            return Unprotect(file, passwordKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordKey);
        }
    }

    /// <summary>
    /// Opens a vault file with its Recovery Key, for an installation that has forgotten its password.
    ///
    /// Nothing about the file changes by being opened this way; <see cref="ChangeMasterPassword(ReadOnlySpan{byte}, RecoveryKey, string)"/> sets a new password.
    /// </summary>
    /// <exception cref="EncryptedVaultFileException">The file carries no recovery slot, or the key does not open it.</exception>
    public static IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> Unprotect(ReadOnlySpan<byte> file, RecoveryKey recoveryKey)
    {
        ArgumentNullException.ThrowIfNull(recoveryKey);
        RequireAesGcm();
        RequireEnvelope(file);
        // This is checked before any derivation, so a password-only vault gets the NoRecoveryKey
        // refusal instead of a tag failure.
        RequireRecoverySlot(file);

        // The salt is read from the header before anything is authenticated. A changed salt
        // derives a different wrapping key, and the slot tag then fails, reported as
        // WrongRecoveryKeyMessage.
        byte[] wrappingKey = DeriveRecoveryWrappingKey(recoveryKey.Key, ReadKeyDerivation(file).Salt.Span);
        try
        {
            byte[] dataKey = UnwrapDataKey(file, VaultKeySlot.Recovery, wrappingKey, WrongRecoveryKeyMessage);
            try
            {
                return OpenContents(file, dataKey);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dataKey);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrappingKey);
        }
    }

    /// <summary>
    /// Replaces the credentials in an existing vault file, keeping the key-derivation parameters, the salt and both key slots. The data key is unwrapped with <paramref name="key"/> and the new contents are sealed under it.
    /// </summary>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    /// <exception cref="ArgumentException"><paramref name="key"/> is not 32 bytes.</exception>
    /// <exception cref="EncryptedVaultFileException">
    /// The file is malformed, of a format version this build does not understand, or the primary slot does not verify against <paramref name="key"/>.
    /// </exception>
    public static byte[] Reseal(ReadOnlySpan<byte> file, ReadOnlySpan<byte> key, IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials)
    {
        RequireAesGcm();
        RequireKey(key, nameof(key));
        RequireEnvelope(file);

        var dataKey = UnwrapDataKey(file, VaultKeySlot.Primary, key, TamperedMessage);
        try
        {
            return ResealUnder(file, dataKey, credentials);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    /// <summary>
    /// Replaces the credentials in a password-protected vault file under its current password, deriving the key through the algorithm and cost parameters the file records.
    /// </summary>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    /// <exception cref="EncryptedVaultFileException">
    /// The file is malformed, of a format version this build does not understand, records a derivation it cannot perform, or the password does not verify.
    /// </exception>
    public static byte[] Reseal(ReadOnlySpan<byte> file, string masterPassword, IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials)
    {
        var passwordKey = DerivePrimaryKey(file, masterPassword);
        try
        {
            return Reseal(file, passwordKey, credentials);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordKey);
        }
    }

    /// <summary>
    /// Replaces the credentials in a vault file under its Recovery Key.
    /// </summary>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    /// <exception cref="EncryptedVaultFileException">
    /// The file is malformed, of a format version this build does not understand, it carries no recovery slot, or the key does not open it.
    /// </exception>
    public static byte[] Reseal(ReadOnlySpan<byte> file, RecoveryKey recoveryKey, IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials)
    {
        ArgumentNullException.ThrowIfNull(recoveryKey);
        RequireAesGcm();
        RequireEnvelope(file);
        RequireRecoverySlot(file);

        byte[] wrappingKey = DeriveRecoveryWrappingKey(recoveryKey.Key, ReadKeyDerivation(file).Salt.Span);
        try
        {
            byte[] dataKey = UnwrapDataKey(file, VaultKeySlot.Recovery, wrappingKey, WrongRecoveryKeyMessage);
            try
            {
                return ResealUnder(file, dataKey, credentials);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dataKey);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrappingKey);
        }
    }

    /// <summary>
    /// Whether the vault records a key derivation, so that opening it asks for a master password.
    /// </summary>
    /// <exception cref="EncryptedVaultFileException">The file is malformed, of a format version this build does not understand, or records a key derivation it does not understand.</exception>
    public static bool IsProtectedByMasterPassword(ReadOnlySpan<byte> file) => ReadKeyDerivation(file).Algorithm != VaultKdfAlgorithm.None;

    /// <summary>
    /// Rewraps the data key under a new master password after the current one has verified. The recorded key-derivation parameters and salt are kept, and the contents are sealed again under a fresh nonce.
    /// </summary>
    /// <exception cref="EncryptedVaultFileException">The file is malformed, records a derivation this build cannot perform, or the current password does not verify.</exception>
    public static byte[] ChangeMasterPassword(ReadOnlySpan<byte> file, string currentPassword, string newPassword)
    {
        var currentKey = DerivePrimaryKey(file, currentPassword);
        try
        {
            // The new password is stretched with the file's existing parameters and salt, so the
            // header's KDF descriptor stays correct for the new key.
            var newKey = DerivePrimaryKey(file, newPassword);
            try
            {
                return RewrapPrimary(file, currentKey, newKey);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(newKey);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(currentKey);
        }
    }

    /// <summary>
    /// Rewraps the data key under a new master password, opening the vault with its Recovery Key instead of the forgotten password.
    /// </summary>
    /// <exception cref="EncryptedVaultFileException">The file is malformed, carries no recovery slot, or the Recovery Key does not open it.</exception>
    public static byte[] ChangeMasterPassword(ReadOnlySpan<byte> file, RecoveryKey recoveryKey, string newPassword)
    {
        // The new key is derived before the Recovery Key is checked. A wrong Recovery Key
        // therefore fails only after the full password stretch has been paid.
        var newKey = DerivePrimaryKey(file, newPassword);
        try
        {
            return RewrapPrimary(file, recoveryKey, newKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(newKey);
        }
    }

    /// <summary>
    /// Seals credentials under an already-derived password key and returns the file with a new Recovery Key.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="keyDerivation"/> records no key derivation.</exception>
    internal static NewVault CreateUnderDerivedKey(
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials,
        ReadOnlySpan<byte> passwordKey,
        VaultKdfParameters keyDerivation)
    {
        ArgumentNullException.ThrowIfNull(keyDerivation);
        // A vault with a Recovery Key also needs a recorded password derivation. This rejects the
        // keyless descriptor, which would leave no way to open it with a password.
        if (keyDerivation.Algorithm == VaultKdfAlgorithm.None)
        {
            throw new ArgumentException("A master password vault needs a key derivation to record.", nameof(keyDerivation));
        }

        var recoveryKey = RecoveryKey.Create();
        var dataKey = CreateKey();
        try
        {
            return new NewVault(Seal(credentials, keyDerivation, passwordKey, recoveryKey.Key, dataKey), recoveryKey);
        }
        catch
        {
            recoveryKey.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    /// <summary>Rewraps the primary slot under <paramref name="newKey"/>, after unwrapping the data key with <paramref name="currentKey"/>.</summary>
    internal static byte[] RewrapPrimary(ReadOnlySpan<byte> file, ReadOnlySpan<byte> currentKey, ReadOnlySpan<byte> newKey)
    {
        RequireAesGcm();
        RequireKey(currentKey, nameof(currentKey));
        RequireKey(newKey, nameof(newKey));
        RequireEnvelope(file);

        byte[] dataKey = UnwrapDataKey(file, VaultKeySlot.Primary, currentKey, TamperedMessage);
        try
        {
            return RewrapPrimaryUnder(file, dataKey, newKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    /// <summary>Rewraps the primary slot under <paramref name="newKey"/>, after unwrapping the data key with the Recovery Key.</summary>
    internal static byte[] RewrapPrimary(ReadOnlySpan<byte> file, RecoveryKey recoveryKey, ReadOnlySpan<byte> newKey)
    {
        ArgumentNullException.ThrowIfNull(recoveryKey);
        RequireAesGcm();
        RequireKey(newKey, nameof(newKey));
        RequireEnvelope(file);
        RequireRecoverySlot(file);

        byte[] wrappingKey = DeriveRecoveryWrappingKey(recoveryKey.Key, ReadKeyDerivation(file).Salt.Span);
        try
        {
            byte[] dataKey = UnwrapDataKey(file, VaultKeySlot.Recovery, wrappingKey, WrongRecoveryKeyMessage);
            try
            {
                return RewrapPrimaryUnder(file, dataKey, newKey);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(dataKey);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrappingKey);
        }
    }

    /// <summary>
    /// Returns whether the vault file carries a Recovery Key slot.
    /// </summary>
    /// <exception cref="EncryptedVaultFileException">
    /// The file is malformed, of a format version this build does not understand, or names a key-slot bit this build does not know.
    /// </exception>
    public static bool HasRecoveryKey(ReadOnlySpan<byte> file)
    {
        RequireEnvelope(file);
        // RequireEnvelope has already rejected unknown flag bits, so only bit 2 needs testing
        // here.
        return (ReadKeySlots(file) & RecoverySlotFlag) != 0;
    }

    /// <summary>Reads the key-derivation parameters a vault file was sealed under, without decrypting anything.</summary>
    /// <param name="file">The whole vault file, envelope included.</param>
    /// <exception cref="EncryptedVaultFileException">
    /// <paramref name="file"/> is not an encrypted credential vault file, is written in a different format version, or records a key derivation this build does not understand.
    /// </exception>
    public static VaultKdfParameters ReadKeyDerivation(ReadOnlySpan<byte> file)
    {
        RequireEnvelope(file);

        ushort algorithm = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(KdfAlgorithmOffset, KdfAlgorithmSizeBytes));
        uint iterations = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(KdfIterationsOffset, KdfIterationsSizeBytes));
        uint memory = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(KdfMemoryOffset, KdfMemorySizeBytes));
        ushort parallelism = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(KdfParallelismOffset, KdfParallelismSizeBytes));
        var salt = file.Slice(SaltOffset, SaltSizeBytes);

        // An algorithm this build does not name is refused, never defaulted.
        if (!Enum.IsDefined((VaultKdfAlgorithm)algorithm))
        {
            throw new EncryptedVaultFileException(
                EncryptedVaultFileFailure.UnsupportedKeyDerivation,
                VaultKeyDerivation.DescribeUnsupported((VaultKdfAlgorithm)algorithm),
                innerException: null);
        }

        var field = (VaultKdfAlgorithm)algorithm;
        // Values above int.MaxValue are refused before the casts below, which would otherwise
        // overflow.
        if (iterations > int.MaxValue || memory > int.MaxValue)
        {
            throw MalformedKeyDerivation(field, innerException: null);
        }

        try
        {
            return field switch
            {
                VaultKdfAlgorithm.None when iterations != 0 || memory != 0 || parallelism != 0 || salt.ContainsAnyExcept((byte)0) =>
                    throw MalformedKeyDerivation(field, innerException: null),
                VaultKdfAlgorithm.None => VaultKdfParameters.None,
                VaultKdfAlgorithm.Pbkdf2HmacSha512 when memory != 0 || parallelism != 1 =>
                    throw MalformedKeyDerivation(field, innerException: null),
                VaultKdfAlgorithm.Pbkdf2HmacSha512 => VaultKdfParameters.Pbkdf2HmacSha512(salt, checked((int)iterations)),
                _ => VaultKdfParameters.Argon2id(salt, checked((int)iterations), checked((int)memory), parallelism),
            };
        }
        catch (ArgumentException innerException)
        {
            throw MalformedKeyDerivation(field, innerException);
        }
    }

    /// <summary>
    /// Writes a credential document to <paramref name="path"/> sealed under a 32-byte key, recording no key derivation.
    /// </summary>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="path"/> is null, empty or white space, <paramref name="key"/> is not 32 bytes, or the document contains an empty connection id or a connection with no credentials.
    /// </exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no temporary file is left behind.</exception>
    public static Task SaveAsync(
        string path,
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials,
        ReadOnlyMemory<byte> key,
        CancellationToken cancellationToken = default)
        => SaveAsync(path, credentials, key, VaultKdfParameters.None, cancellationToken);

    /// <summary>
    /// Writes a credential document to <paramref name="path"/> sealed under <paramref name="key"/>, recording the key-derivation parameters that produced it.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="path"/> is null, empty or white space, or the envelope cannot be built from the arguments.
    /// </exception>
    /// <exception cref="ArgumentNullException"><paramref name="keyDerivation"/> is <c>null</c>.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no temporary file is left behind.</exception>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    public static async Task SaveAsync(
        string path,
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials,
        ReadOnlyMemory<byte> key,
        VaultKdfParameters keyDerivation,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();

        // Everything that can fail is finished before the file is touched, so a document that turns out to be invalid costs nothing.
        byte[] file = Protect(credentials, key.Span, keyDerivation);

        // The lock is held across the write, so two saves to one path do not interleave their
        // swaps.
        using var fileLock = await VaultFileLock.AcquireAsync(path, timeout: null, cancellationToken).ConfigureAwait(false);
        await WriteAsync(path, file, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a credential document to <paramref name="path"/> sealed under a master password with the default key-derivation parameters for a new vault.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="path"/> is null, empty or white space, or the envelope cannot be built from the arguments.
    /// </exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no temporary file is left behind.</exception>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    public static async Task SaveAsync(
        string path,
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials,
        string          masterPassword,
        CancellationToken     cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();

        byte[] file = Protect(credentials, masterPassword);

        using var fileLock = await VaultFileLock.AcquireAsync(path, timeout: null, cancellationToken).ConfigureAwait(false);
        await WriteAsync(path, file, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the credentials in the vault file at <paramref name="path"/> under its master password, holding the file lock while it reads and writes.
    /// </summary>
    public static async Task ResealAsync(string path, IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials, string masterPassword, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // The lock is taken before the read, so no other save can replace the file between reading
        // it and writing the resealed copy.
        using var fileLock = await VaultFileLock.AcquireAsync(path, timeout: null, cancellationToken).ConfigureAwait(false);

        byte[] file = await System.IO.File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        // Resealing happens under the lock, after the read. A wrong password or damaged file
        // throws before any temporary file is created.
        await WriteAsync(path, Reseal(file, masterPassword, credentials), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the credentials in the vault file at <paramref name="path"/> under its Recovery Key, holding the file lock while it reads and writes.
    /// </summary>
    public static async Task ResealAsync(string path, IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials, RecoveryKey recoveryKey, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(recoveryKey);

        using var fileLock = await VaultFileLock.AcquireAsync(path, timeout: null, cancellationToken).ConfigureAwait(false);

        byte[] file = await System.IO.File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        await WriteAsync(path, Reseal(file, recoveryKey, credentials), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Opens the vault file at <paramref name="path"/> with a key and returns its credentials.</summary>
    /// <param name="path">The vault file to read.</param>
    /// <param name="key">The 32-byte key the file's primary slot is wrapped under.</param>
    /// <param name="cancellationToken">Honoured while the file is read.</param>
    /// <returns>The file's credentials, keyed by connection id.</returns>
    /// <exception cref="ArgumentException"><paramref name="path"/> is null, empty or white space, or <paramref name="key"/> is not 32 bytes.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled while the file was being read.</exception>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    /// <exception cref="EncryptedVaultFileException">The file is malformed, of a format version this build does not understand, its contents are not a vault, or an authentication tag does not verify.</exception>
    public static async Task<IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>>> LoadAsync(
        string path,
        ReadOnlyMemory<byte> key,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        byte[] file = await System.IO.File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        return Unprotect(file, key.Span);
    }

    /// <summary>Opens the vault file at <paramref name="path"/> with its master password and returns its credentials.</summary>
    /// <param name="path">The vault file to read.</param>
    /// <param name="masterPassword">The password the file was sealed under, stretched by the file's own algorithm.</param>
    /// <param name="cancellationToken">Honoured while the file is read.</param>
    /// <returns>The file's credentials, keyed by connection id.</returns>
    /// <exception cref="ArgumentException"><paramref name="path"/> is null, empty or white space.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled while the file was being read.</exception>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    /// <exception cref="EncryptedVaultFileException">
    /// The file is malformed, of a format version this build does not understand, records a derivation it cannot perform, its contents are not a vault, or an authentication tag does not verify under <paramref name="masterPassword"/>.
    /// </exception>
    public static async Task<IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>>> LoadAsync(
        string path,
        string          masterPassword,
        CancellationToken     cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        byte[] file = await System.IO.File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        return Unprotect(file, masterPassword);
    }

    /// <summary>
    /// Opens the vault file at <paramref name="path"/> with its Recovery Key and returns its credentials.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="path"/> is null, empty or white space.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled while the file was being read.</exception>
    /// <exception cref="PlatformNotSupportedException">The platform has no AES-GCM implementation.</exception>
    /// <exception cref="EncryptedVaultFileException">
    /// The file is malformed, of a format version this build does not understand, it carries no recovery slot, or the key does not open it.
    /// </exception>
    public static async Task<IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>>> LoadAsync(
        string path,
        RecoveryKey recoveryKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        byte[] file = await System.IO.File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        return Unprotect(file, recoveryKey);
    }

    /// <summary>
    /// Reads just the key-derivation parameters the vault file at <paramref name="path"/> was sealed under, without needing the password or decrypting anything.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="path"/> is null, empty or white space.</exception>
    /// <exception cref="EncryptedVaultFileException">
    /// The file is malformed, of a format version this build does not understand, or records a key derivation this build does not understand.
    /// </exception>
    public static async Task<VaultKdfParameters> ReadKeyDerivationAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return ReadKeyDerivation(await System.IO.File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Atomically places a complete envelope at <paramref name="path"/>: written to a temporary file beside it and swapped into place, so a reader never sees a half-written one.
    /// </summary>
    public static void Write(string path, ReadOnlySpan<byte> file)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // The directory is created and the temporary name chosen here. Nothing at the target path
        // is touched until Replace.
        string temporaryPath = PrepareToWrite(path);
        try
        {
            using (var stream = new FileStream(temporaryPath, CreateOwnerOnlyFileOptions()))
            {
                stream.Write(file);
                // The bytes are forced to disk before the swap, so the replaced file never points
                // at unwritten data after a crash.
                stream.Flush(flushToDisk: true);
            }

            // The stream is disposed before the swap, because the temporary was opened with
            // FileShare.None.
            Replace(temporaryPath, path);
        }
        catch
        {
            // Any failure, including a failed swap, removes the temporary and rethrows the
            // original exception.
            TryDelete(temporaryPath);
            throw;
        }
    }

    /// <summary>Atomically places a complete envelope at <paramref name="path"/>, without blocking a thread on the disk.</summary>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled while the file was being written; no temporary file is left behind.</exception>
    public static async Task WriteAsync(string path, ReadOnlyMemory<byte> file, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();

        string temporaryPath = PrepareToWrite(path);
        try
        {
            await using (var stream = new FileStream(temporaryPath, CreateOwnerOnlyFileOptions()))
            {
                await stream.WriteAsync(file, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FlushAsync empties only the managed buffer. This flush forces the
                // operating-system buffers to disk before the swap.
                stream.Flush(flushToDisk: true);
            }

            Replace(temporaryPath, path);
        }
        catch
        {
            TryDelete(temporaryPath);
            throw;
        }
    }

    /// <summary>
    /// Deletes temporaries a vault save abandoned before its swap, recognised by their temporary suffix. Reads no bytes.
    /// </summary>
    /// <remarks>
    /// Only temporaries older than <paramref name="olderThan"/> are removed: a second instance can be writing its own at the same time.
    /// </remarks>
    internal static void SweepAbandonedWrites(string path, TimeSpan olderThan)
    {
        try
        {
            string fullPath = Path.GetFullPath(path);
            string? directory = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return;
            }

            var cutoff = DateTime.UtcNow - olderThan;
            // The pattern is anchored to this vault's file name, so temporaries of other vaults in
            // the same directory are left alone.
            foreach (string temporary in Directory.EnumerateFiles(directory, Path.GetFileName(fullPath) + ".allalin-new*"))
            {
                // The age cutoff guards against deleting a temporary that a concurrent save is
                // still writing. With olderThan of ten minutes, only files last written over ten
                // minutes ago go.
                if (File.GetLastWriteTimeUtc(temporary) < cutoff)
                {
                    TryDelete(temporary);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // the same posture as TryDelete: cleanup of what a failed save left behind must not fail the caller
        }
    }

    // ----------------------------------------------------------------------
    // Sealing and opening the content
    // ----------------------------------------------------------------------

    /// <summary>
    /// Builds a vault sealed under the data key with a primary slot wrapping it, plus a Recovery Key slot when <paramref name="recoveryKey"/> is non-empty.
    /// </summary>
    private static byte[] Seal(
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials,
        VaultKdfParameters keyDerivation,
        ReadOnlySpan<byte> primaryKey,
        ReadOnlySpan<byte> recoveryKey,
        ReadOnlySpan<byte> dataKey)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        RequireAesGcm();
        // The name "key" matches the public Protect parameter, so the ArgumentException names what
        // the caller actually passed.
        RequireKey(primaryKey, "key");

        var plaintext = Serialize(credentials);
        try
        {
            var file = new byte[CiphertextOffset + plaintext.Length];

            Magic.CopyTo(file.AsSpan(MagicOffset, MagicSizeBytes));
            BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(FormatVersionOffset, FormatVersionSizeBytes), CurrentFormatVersion);
            WriteKdfDescriptor(file, keyDerivation);
            BinaryPrimitives.WriteUInt16LittleEndian(
                file.AsSpan(KeySlotsOffset, KeySlotsSizeBytes),
                (ushort)(recoveryKey.IsEmpty ? PrimarySlotFlag : PrimarySlotFlag | RecoverySlotFlag));

            // The primary slot is sealed before the content, which is what lets the content tag authenticate the wrapped key.
            WrapDataKey(file, VaultKeySlot.Primary, primaryKey, dataKey);

            if (!recoveryKey.IsEmpty)
            {
                byte[] wrappingKey = DeriveRecoveryWrappingKey(recoveryKey, keyDerivation.Salt.Span);
                try
                {
                    WrapDataKey(file, VaultKeySlot.Recovery, wrappingKey, dataKey);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(wrappingKey);
                }
            }

            // This is the last write to the header region, so the content tag is computed over the
            // final 172 header bytes.
            SealContents(file, dataKey, plaintext);
            return file;
        }
        finally
        {
            // The serialized plaintext is cleared whether sealing succeeds or throws. Only
            // ciphertext remains in the returned file.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Seals fresh contents under the data key, copying the header up to the content nonce — key derivation, salt and both key slots — unchanged.
    /// </summary>
    private static byte[] ResealUnder(
        ReadOnlySpan<byte> file,
        ReadOnlySpan<byte> dataKey,
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        var plaintext = Serialize(credentials);
        try
        {
            var resealed = new byte[CiphertextOffset + plaintext.Length];
            // This copies all 172 header bytes, slots included, unchanged. SealContents then
            // overwrites only the 12-byte nonce at offset 160 before encrypting, so no nonce is
            // reused under the data key.
            file.Slice(MagicOffset, HeaderSizeBytes).CopyTo(resealed);
            SealContents(resealed, dataKey, plaintext);
            return resealed;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Replaces only the primary slot's wrapping of the unchanged data key. The content tag covers the wrapped key, so the contents are sealed again under a fresh nonce; the recovery slot is copied byte-for-byte.
    /// </summary>
    private static byte[] RewrapPrimaryUnder(ReadOnlySpan<byte> file, ReadOnlySpan<byte> dataKey, ReadOnlySpan<byte> newKey)
    {
        // The contents are decrypted first, which checks the whole header and ciphertext under the
        // unwrapped key before anything is rewritten. A damaged file fails here, not after a new
        // slot has been produced.
        var plaintext = Serialize(OpenContents(file, dataKey));
        try
        {
            var rewrapped = new byte[CiphertextOffset + plaintext.Length];
            file.Slice(MagicOffset, HeaderSizeBytes).CopyTo(rewrapped);

            // The header copied above still holds the old primary slot, and this overwrites it in
            // place. The recovery slot's additional data stops at the first slot, so its old
            // wrapping of the same data key stays valid.
            WrapDataKey(rewrapped, VaultKeySlot.Primary, newKey, dataKey);
            // The content tag covers the whole 172-byte header, including the new primary slot. So
            // the contents must be sealed after the rewrap, and SealContents draws a fresh nonce
            // rather than reusing the copied one.
            SealContents(rewrapped, dataKey, plaintext);
            return rewrapped;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private static void SealContents(byte[] file, ReadOnlySpan<byte> dataKey, ReadOnlySpan<byte> plaintext)
    {
        // A fresh 96-bit nonce is drawn on every seal. The data key survives reseals and rewraps,
        // so reusing a nonce under it would repeat a GCM keystream.
        RandomNumberGenerator.Fill(file.AsSpan(NonceOffset, NonceSizeBytes));

        using var aesGcm = new AesGcm(dataKey, TagSizeBytes);
        aesGcm.Encrypt(
            file.AsSpan(NonceOffset, NonceSizeBytes),
            plaintext,
            ciphertext: file.AsSpan(CiphertextOffset, plaintext.Length),
            tag: file.AsSpan(TagOffset, TagSizeBytes),
            associatedData: file.AsSpan(0, HeaderSizeBytes));
    }

    /// <summary>
    /// Decrypts and deserializes the contents with the data key. A tag mismatch anywhere in the header or ciphertext is reported as <see cref="TamperedMessage"/>, and the plaintext buffer is cleared on every path.
    /// </summary>
    private static IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> OpenContents(
        ReadOnlySpan<byte> file, ReadOnlySpan<byte> dataKey)
    {
        // RequireEnvelope has already guaranteed file.Length >= 188, so this length is never
        // negative. For a 200-byte file it is 12.
        var plaintext = new byte[file.Length - CiphertextOffset];
        try
        {
            using (var aesGcm = new AesGcm(dataKey, TagSizeBytes))
            {
                try
                {
                    // The ciphertext is everything from offset 188 to the end of the file.
                    // RequireEnvelope ensures at least 188 bytes, so an empty plaintext decrypts
                    // to a zero-length buffer.
                    aesGcm.Decrypt(
                        file.Slice(NonceOffset, NonceSizeBytes),
                        file.Slice(CiphertextOffset),
                        file.Slice(TagOffset, TagSizeBytes),
                        plaintext,
                        associatedData: file.Slice(0, HeaderSizeBytes));
                }
                catch (CryptographicException exception)
                {
                    throw new EncryptedVaultFileException(EncryptedVaultFileFailure.Tampered, TamperedMessage, exception);
                }

                return Deserialize(plaintext);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    // ----------------------------------------------------------------------
    // Key wrapping
    // ----------------------------------------------------------------------

    /// <summary>
    /// Wraps the data key under <paramref name="wrappingKey"/> into the slot's position in <paramref name="file"/>. The header before the slots has already been written, so it is what the slot is authenticated against.
    /// </summary>
    private static void WrapDataKey(byte[] file, VaultKeySlot slot, ReadOnlySpan<byte> wrappingKey, ReadOnlySpan<byte> dataKey)
    {
        int offset = OffsetOf(slot);

        // Each wrap takes its own random nonce. Wrapping keys can repeat across rewraps, for
        // example the recovery wrapping key, which depends only on the Recovery Key and the
        // unchanged salt.
        RandomNumberGenerator.Fill(file.AsSpan(offset, NonceSizeBytes));

        Span<byte> associatedData = stackalloc byte[WrapAssociatedDataSizeBytes];
        BuildWrapAssociatedData(file, slot, associatedData);

        using var aesGcm = new AesGcm(wrappingKey, TagSizeBytes);
        aesGcm.Encrypt(
            file.AsSpan(offset, NonceSizeBytes),
            dataKey,
            ciphertext: file.AsSpan(offset + 12, KeySizeBytes),
            tag: file.AsSpan(offset + 12 + KeySizeBytes, TagSizeBytes),
            associatedData: associatedData);
    }

    /// <summary>Unwraps one slot's data key, or fails with <paramref name="refusalMessage"/> — wrong key and altered bytes are the same AEAD tag failure.</summary>
    private static byte[] UnwrapDataKey(ReadOnlySpan<byte> file, VaultKeySlot slot, ReadOnlySpan<byte> wrappingKey, string refusalMessage)
    {
        int offset = OffsetOf(slot);

        var dataKey = new byte[KeySizeBytes];

        Span<byte> associatedData = stackalloc byte[WrapAssociatedDataSizeBytes];
        BuildWrapAssociatedData(file, slot, associatedData);

        try
        {
            using var aesGcm = new AesGcm(wrappingKey, TagSizeBytes);
            aesGcm.Decrypt(
                file.Slice(offset, NonceSizeBytes),
                file.Slice(offset + 12, KeySizeBytes),
                file.Slice(offset + 12 + KeySizeBytes, TagSizeBytes),
                dataKey,
                associatedData: associatedData);
        }
        catch (CryptographicException exception)
        {
            // A wrong wrapping key or an altered slot — both land here, and neither can be told from the other.
            CryptographicOperations.ZeroMemory(dataKey);
            throw new EncryptedVaultFileException(EncryptedVaultFileFailure.Tampered, refusalMessage, exception);
        }

        // The caller owns the returned buffer and must zero it. Every caller in this file does so
        // in a finally.
        return dataKey;
    }

    /// <summary>
    /// The header up to the first key slot — magic, format version, KDF descriptor, salt and slot directory — followed by the slot's ordinal, so a wrapping is bound to its vault's header and to its position.
    /// </summary>
    private static void BuildWrapAssociatedData(ReadOnlySpan<byte> file, VaultKeySlot slot, Span<byte> destination)
    {
        // The additional data is bytes 0 through 39 (magic, version, KDF descriptor, salt and slot
        // directory) plus one ordinal byte, 41 bytes in all. It stops before the slots, so
        // rewriting the primary slot leaves the recovery slot's additional data unchanged and that
        // slot still verifies.
        file.Slice(MagicOffset, PrimarySlotOffset).CopyTo(destination);
        // The last byte carries the slot's ordinal. A wrapping copied into the other slot's
        // position fails its tag even under the right key, because the ordinal differs.
        destination[^1] = (byte)slot;
    }

    /// <summary>
    /// Derives the 32-byte wrapping key from the Recovery Key with HKDF-SHA-256, salted with the vault's salt and separated by a purpose string.
    /// </summary>
    private static byte[] DeriveRecoveryWrappingKey(ReadOnlySpan<byte> recoveryKey, ReadOnlySpan<byte> salt)
    {
        var wrappingKey = new byte[KeySizeBytes];
        // The vault salt and the purpose string separate this key from any other use of the
        // Recovery Key. The same Recovery Key under a different vault's salt gives a different
        // wrapping key.
        HKDF.DeriveKey(HashAlgorithmName.SHA256, recoveryKey, wrappingKey, salt, RecoveryKeyPurpose);
        return wrappingKey;
    }

    /// <summary>
    /// Stretches a password into the 32-byte primary key by the algorithm and parameters the vault's authenticated header records. Shared by every path that opens or replaces a password-protected vault.
    /// </summary>
    internal static byte[] DerivePrimaryKey(ReadOnlySpan<byte> file, string masterPassword)
    {
        var keyDerivation = ReadKeyDerivation(file);
        // The algorithm can be defined in the enum yet still not be derivable here. This is
        // refused with a clear failure before any password work is done.
        if (!VaultKeyDerivation.IsSupported(keyDerivation.Algorithm))
        {
            throw new EncryptedVaultFileException(
                EncryptedVaultFileFailure.UnsupportedKeyDerivation,
                VaultKeyDerivation.DescribeUnsupported(keyDerivation.Algorithm),
                innerException: null);
        }

        return VaultKeyDerivation.DeriveKey(masterPassword, keyDerivation);
    }

    private static int OffsetOf(VaultKeySlot slot)
        => slot == VaultKeySlot.Primary ? PrimarySlotOffset : RecoverySlotOffset;

    private static ushort ReadKeySlots(ReadOnlySpan<byte> file)
        => BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(KeySlotsOffset, KeySlotsSizeBytes));

    private static void RequireRecoverySlot(ReadOnlySpan<byte> file)
    {
        if ((ReadKeySlots(file) & RecoverySlotFlag) == 0)
        {
            throw new EncryptedVaultFileException(EncryptedVaultFileFailure.NoRecoveryKey, NoRecoveryKeyMessage, innerException: null);
        }
    }

    // ----------------------------------------------------------------------
    // File envelope
    // ----------------------------------------------------------------------

    private static void WriteKdfDescriptor(byte[] file, VaultKdfParameters keyDerivation)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(KdfAlgorithmOffset, KdfAlgorithmSizeBytes), (ushort)keyDerivation.Algorithm);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(KdfIterationsOffset, KdfIterationsSizeBytes), (uint)keyDerivation.Iterations);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(KdfMemoryOffset, KdfMemorySizeBytes), (uint)keyDerivation.MemoryKibibytes);
        // Parallelism is narrowed to 16 bits and memory and iterations to 32 bits, the widths of
        // their header fields.
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(KdfParallelismOffset, KdfParallelismSizeBytes), (ushort)keyDerivation.Parallelism);
        // The salt is written at its own length. The None parameters are expected to leave the 16
        // salt bytes at zero, which ReadKeyDerivation requires of a keyless vault.
        keyDerivation.Salt.Span.CopyTo(file.AsSpan(SaltOffset, keyDerivation.Salt.Length));
    }

    private static EncryptedVaultFileException MalformedKeyDerivation(VaultKdfAlgorithm algorithm, Exception? innerException)
        => new(
            EncryptedVaultFileFailure.UnsupportedKeyDerivation,
            $"This credential vault file says its key was derived with {algorithm}, but the settings recorded beside " +
            "that do not describe a derivation Allalin will perform, so the file is damaged or was written by something else.",
            innerException);

    private static void RequireEnvelope(ReadOnlySpan<byte> file)
    {
        // The length is checked first, so every later fixed-offset Slice on the file stays in
        // range.
        if (file.Length < MinimumFileSizeBytes)
        {
            throw new EncryptedVaultFileException(
                EncryptedVaultFileFailure.Truncated,
                $"A credential vault file is at least {MinimumFileSizeBytes} bytes long and this one is {file.Length}, " +
                $"so it has been cut short or replaced.",
                innerException: null);
        }

        if (!file.Slice(MagicOffset, MagicSizeBytes).SequenceEqual(Magic))
        {
            throw new EncryptedVaultFileException(
                EncryptedVaultFileFailure.NotAAllalinVaultFile,
                $"This file is not a Allalin credential vault, so nothing has been decrypted from it.",
                innerException: null);
        }

        ushort formatVersion = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(FormatVersionOffset, FormatVersionSizeBytes));
        // Only version 3 is accepted, so an older or newer file never reaches the KDF or slot
        // parsing.
        if (formatVersion != CurrentFormatVersion)
        {
            throw new EncryptedVaultFileException(
                EncryptedVaultFileFailure.UnsupportedFormatVersion,
                $"This credential vault file is written in format version {formatVersion}, and this build of Allalin " +
                $"only understands version {CurrentFormatVersion}.",
                innerException: null);
        }

        ushort slots = ReadKeySlots(file);
        // The primary slot is mandatory, and any unknown bit is refused. Rewrapping or resealing a
        // file with a slot this build does not know would copy or break that slot without
        // understanding it.
        if ((slots & PrimarySlotFlag) == 0 || (slots & ~KnownSlotFlags) != 0)
        {
            throw new EncryptedVaultFileException(
                EncryptedVaultFileFailure.UnsupportedFormatVersion,
                $"This credential vault file records its keys in a way this build of Allalin does not understand " +
                $"(slots {slots}), so it was damaged or written by a newer build.",
                innerException: null);
        }
    }

    /// <summary>Makes sure <paramref name="path"/>'s directory exists and chooses the name the envelope is assembled under.</summary>
    private static string PrepareToWrite(string path)
    {
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A unique name lets two processes write at once without truncating each other's pending bytes; the override lets a caller choose the name.
        string? overridePath = TemporaryPathOverride.Value;
        // The temporary name is the vault path plus the suffix, a dot and 32 hex digits. The
        // sweep's pattern of the file name plus ".allalin-new*" matches exactly these names.
        return overridePath ?? path + NewFileSuffix + "." + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// The options every vault temporary is created with: created anew, write-only, unshared, and on non-Windows systems readable and writable by its owner only.
    /// </summary>
    internal static FileStreamOptions CreateOwnerOnlyFileOptions()
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            // No other handle may open the temporary while it is being written.
            Share = FileShare.None,
            Options = FileOptions.Asynchronous,
        };

        if (!OperatingSystem.IsWindows())
        {
            // Owner-only read and write is set at creation, so the credentials are never readable
            // by others even briefly. Windows files keep the directory's inherited access.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        return options;
    }

    /// <summary>
    /// Swaps the finished temporary into place in one rename, so the vault is either the old file or
    /// the new one. On Windows a briefly held target is tried again a few times.
    /// </summary>
    private static void Replace(string temporaryPath, string path)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(temporaryPath, path, overwrite: true);
                return;
            }
            catch (Exception exception) when (OperatingSystem.IsWindows() && attempt < ReplaceAttemptsOnWindows
                && exception is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(50 * attempt);
            }
        }
    }

    private static void TryDelete(string path)
    {
        // Cleanup may fail if the file is locked or already gone. This is swallowed so that the
        // original failure propagates.
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // The caller must end with the failure it is already reporting, never with this one.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    // ----------------------------------------------------------------------
    // Plaintext serialization
    // ----------------------------------------------------------------------

    /// <summary>
    /// The plaintext: UTF-8 JSON of { connection-id (as 32 hex digits) : { credential-name : value } }, written through the source-generated <see cref="VaultContentsJson"/> context.
    /// </summary>
    /// <exception cref="ArgumentException">The document contains an empty connection id, a connection with no credentials, a credential with no name, or a credential with no value.</exception>
    private static byte[] Serialize(IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials)
    {
        // Ordinal comparison keeps credential names that differ only in case as separate entries.
        var shaped = new Dictionary<string, Dictionary<string, string>>(credentials.Count, StringComparer.Ordinal);

        foreach ((Guid connectionId, IReadOnlyDictionary<string, string>? values) in credentials)
        {
            // The empty GUID is refused here because Deserialize rejects it. A vault holding one
            // could be written but never read back.
            if (connectionId == Guid.Empty)
            {
                throw new ArgumentException("Connection id must not be empty.", nameof(credentials));
            }

            if (values is null)
            {
                throw new ArgumentException($"Connection {connectionId:n} has no credential values.", nameof(credentials));
            }

            if (values.Count == 0)
            {
                // An empty inner object would read back as a configured entry with nothing in it, so it is refused rather than written.
                throw new ArgumentException(
                    $"Connection {connectionId:n} has no credential values to store, and an empty entry would look like a configured one.",
                    nameof(credentials));
            }

            var fields = new Dictionary<string, string>(values.Count, StringComparer.Ordinal);

            foreach ((string name, string? value) in values)
            {
                // An empty or blank name is refused, so every stored entry has a name that can be
                // looked up again.
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ArgumentException($"Connection {connectionId:n} has a credential with no name.", nameof(credentials));
                }

                if (value is null)
                {
                    // Refused rather than normalised to "": a null and an empty secret are different answers.
                    throw new ArgumentException($"Credential \"{name}\" of connection {connectionId:n} has no value.", nameof(credentials));
                }

                fields[name] = value;
            }

            // The GUID's canonical form, not the shape it arrived in: two spellings of one id must reach one place.
            shaped[connectionId.ToString("n")] = fields;
        }

        // The same context is used for reading, so the written shape and the accepted shape cannot
        // drift apart.
        return JsonSerializer.SerializeToUtf8Bytes(shaped, VaultContentsJson.Default.VaultContents);
    }

    private static IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> Deserialize(ReadOnlySpan<byte> plaintext)
    {
        Dictionary<string, Dictionary<string, string>>? shaped;

        try
        {
            shaped = JsonSerializer.Deserialize(plaintext, VaultContentsJson.Default.VaultContents);
        }
        catch (JsonException)
        {
            // Distinct from Tampered because the ciphertext authenticated: the key is right and there is just nothing here to read back.
            throw new EncryptedVaultFileException(EncryptedVaultFileFailure.UnreadableContents, UnreadableContentsMessage, innerException: null);
        }

        // JSON "null" deserializes to null without throwing, so it is refused separately.
        if (shaped is null)
        {
            throw new EncryptedVaultFileException(EncryptedVaultFileFailure.UnreadableContents, UnreadableContentsMessage, innerException: null);
        }

        var credentials = new Dictionary<Guid, IReadOnlyDictionary<string, string>>(shaped.Count);
        foreach ((string connectionId, Dictionary<string, string>? values) in shaped)
        {
            // "N" (32 hex digits) is the only spelling this format writes.
            if (!Guid.TryParseExact(connectionId, "N", out Guid id) || id == Guid.Empty || values is null)
            {
                throw new EncryptedVaultFileException(EncryptedVaultFileFailure.UnreadableContents, UnreadableContentsMessage, innerException: null);
            }

            // The rebuilt inner dictionary uses ordinal comparison, matching how names were keyed
            // when written.
            credentials[id] = new Dictionary<string, string>(values, StringComparer.Ordinal);
        }

        return credentials;
    }

    private static void RequireKey(ReadOnlySpan<byte> key, string parameterName)
    {
        if (key.Length != KeySizeBytes)
        {
            // All three key inputs (raw key, password-derived key and new key) must be exactly 32
            // bytes. AesGcm would otherwise accept 16 or 24.
            throw new ArgumentException($"An AES-256-GCM key is exactly {KeySizeBytes} bytes and this one is {key.Length}.", parameterName);
        }
    }

    /// <summary>
    /// Turns a missing AES-GCM implementation into <see cref="UnsupportedPlatformMessage"/> before <see cref="AesGcm"/>'s constructor would throw a bare <see cref="PlatformNotSupportedException"/>.
    /// </summary>
    private static void RequireAesGcm()
    {
        // This is checked at every entry point, so callers always see UnsupportedPlatformMessage
        // instead of an exception from the AesGcm constructor.
        if (!AesGcm.IsSupported)
        {
            throw new PlatformNotSupportedException(UnsupportedPlatformMessage);
        }
    }

    /// <summary>
    /// The source-generated JSON context <see cref="Serialize"/> and <see cref="Deserialize"/> go through, so serialization needs no reflection.
    /// </summary>
    [JsonSerializable(typeof(Dictionary<string, Dictionary<string, string>>), TypeInfoPropertyName = "VaultContents")]
    private sealed partial class VaultContentsJson : JsonSerializerContext;
}
