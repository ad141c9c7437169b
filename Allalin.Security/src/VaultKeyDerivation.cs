namespace Allalin.Security;

using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Master-password derivation for credential vault files: a salt, an algorithm, and its cost parameters in,
/// one exactly-sized key out.
/// </summary>
/// <remarks>
/// The derivation is deterministic: the same password and salt derive the same key and nothing else, which is
/// what lets one unlock open the vault again later.
/// </remarks>
public static class VaultKeyDerivation
{
    /// <summary><b>16 bytes</b> - the salt length <see cref="VaultKdfParameters"/> and this derivation both require.</summary>
    public const int SaltSizeBytes = 16;

    /// <summary>
    /// <b>32 bytes</b> - the derived key length.
    /// </summary>
    public const int KeySizeBytes = 32;

    /// <summary>
    /// The PBKDF2-HMAC-SHA512 iteration count a master-password vault is <b>created</b> at: 600,000.
    /// </summary>
    public const int DefaultPbkdf2Iterations = 600000;

    /// <summary>
    /// The lowest PBKDF2-HMAC-SHA512 iteration count a vault is considered current at - see
    /// <see cref="VaultKdfParameters.MeetsCurrentStrength"/>.
    /// </summary>
    public const int MinimumPbkdf2Iterations = 210000;

    /// <summary>
    /// The most iterations or passes any derivation may ask for.
    /// </summary>
    public const int MaximumIterations = 10000000;

    /// <summary>
    /// The largest Argon2id memory cost, in KiB, that is accepted.
    /// </summary>
    public const int MaximumMemoryKibibytes = 4194304;

    /// <summary>
    /// The largest Argon2id lane count that is accepted.
    /// </summary>
    public const int MaximumParallelism = 255;

    /// <summary>
    /// The master-password derivation function a newly created vault is sealed with: PBKDF2-HMAC-SHA512, the
    /// only one this build can run. An existing vault always opens under the algorithm its own header names.
    /// </summary>
    public const VaultKdfAlgorithm DefaultAlgorithm = VaultKdfAlgorithm.Pbkdf2HmacSha512;

    /// <summary>What an empty master password is refused with.</summary>
    public const string EmptyPasswordMessage =
        "A master password is what stands between this file and everyone who can read the disk, so an empty " +
        "one is refused.";

    /// <summary>
    /// Exactly <b>16</b> cryptographically strong bytes, for a <b>freshly created</b> vault.
    /// </summary>
    /// <remarks>
    /// Random per vault, not per save - a salt is what makes two vaults holding the same master password derive
    /// unrelated keys, so it is fixed once a vault exists.
    /// </remarks>
    public static byte[] CreateSalt() => RandomNumberGenerator.GetBytes(SaltSizeBytes);

    /// <summary>
    /// Whether <paramref name="algorithm"/> is one this build can actually <b>run</b> a master-password
    /// derivation with.
    /// </summary>
    public static bool IsSupported(VaultKdfAlgorithm algorithm) => algorithm == DefaultAlgorithm;

    /// <summary>
    /// The public message for an algorithm this build does not implement - none of which says "the password
    /// was wrong", and which never echoes a secret.
    /// </summary>
    /// <param name="algorithm">The algorithm the failed derivation met.</param>
    /// <returns>
    /// For <see cref="VaultKdfAlgorithm.None"/>, a key-sealed file that cannot be opened with a password;
    /// for <see cref="VaultKdfAlgorithm.Argon2id"/>, a file this build cannot derive; for any other value, a
    /// file whose algorithm this build does not know at all.
    /// </returns>
    public static string DescribeUnsupported(VaultKdfAlgorithm algorithm) => algorithm switch
    {
        VaultKdfAlgorithm.None =>
            "This credential vault file was not sealed with a master password, so it can only be opened " +
            "with the key it was sealed with.",

        VaultKdfAlgorithm.Argon2id =>
            "This credential vault file derives its key with Argon2id, which this build of Allalin cannot do. " +
            "The vault is intact; a build that supports Argon2id can open it.",

        _ =>
            $"This credential vault file derives its key with an algorithm this build of Allalin does not know " +
            $"(number {(ushort)algorithm}), so it cannot be opened here.",
    };

    /// <summary>
    /// Derives the exactly <see cref="KeySizeBytes"/>-byte vault key from <paramref name="masterPassword"/> with
    /// the algorithm, salt and cost in <paramref name="parameters"/> - deterministically, and with no salt of its
    /// own.
    /// </summary>
    /// <remarks>
    /// <b>Normalization.</b> The same password can be typed as different code point sequences (a composed or a
    /// decomposed accent), so the password is brought to Unicode normalization form <b>C</b> first - no
    /// compatibility form, no casing and no trimming.
    ///
    /// <para>
    /// <b>Working copies.</b> The password is copied once into the UTF-8 bytes the KDF reads and that copy wiped
    /// in a <c>finally</c>; the caller is the custodian of the returned key and of its own copy of the password.
    /// </para>
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="masterPassword"/> or <paramref name="parameters"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="masterPassword"/> is empty.
    /// </exception>
    /// <exception cref="NotSupportedException">
    /// <paramref name="parameters"/> names an algorithm this build cannot run.
    /// </exception>
    public static byte[] DeriveKey(string masterPassword, VaultKdfParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(masterPassword);
        ArgumentNullException.ThrowIfNull(parameters);
        // Only the zero-length string is refused. Whitespace-only passwords are derived like any
        // other.
        if (masterPassword.Length == 0)
        {
            throw new ArgumentException(EmptyPasswordMessage, nameof(masterPassword));
        }

        // Only PBKDF2-HMAC-SHA512 passes. None, Argon2id and unknown values all throw with their
        // own message.
        if (!IsSupported(parameters.Algorithm))
        {
            // Refused rather than guessed with: deriving with another algorithm would produce some key, just
            // never the right one.
            throw new NotSupportedException(DescribeUnsupported(parameters.Algorithm));
        }

        // Canonical composition, so one reading is one derivation. A password that is already NFC is used as
        // it is.
        var normalized = masterPassword.IsNormalized(NormalizationForm.FormC)
            ? masterPassword
            : masterPassword.Normalize(NormalizationForm.FormC);

        // Example: a composed "é" becomes 2 UTF-8 bytes, and a decomposed input is normalised to
        // that same form first.
        var passwordUtf8 = Encoding.UTF8.GetBytes(normalized);
        try
        {
            // Always 32 bytes, whatever the iteration count.
            var key = new byte[KeySizeBytes];
            // The salt and iteration count have already been range-checked by VaultKdfParameters,
            // so no extra bounds are needed here.
            Rfc2898DeriveBytes.Pbkdf2(
                passwordUtf8, parameters.Salt.Span, key, parameters.Iterations,
                HashAlgorithmName.SHA512);

            return key;
        }
        finally
        {
            // A transient working copy of the master password - wiped however derivation ends.
            CryptographicOperations.ZeroMemory(passwordUtf8);
        }
    }
}
