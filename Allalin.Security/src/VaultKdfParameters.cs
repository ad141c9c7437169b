namespace Allalin.Security;

using System;

/// <summary>
/// The parameters one credential vault file was sealed with - the algorithm, and (for a master password) its
/// salt and cost - so a caller can reason about what opened the file without any of it being a key.
/// </summary>
/// <remarks>
/// Immutable. The salt is not secret: it is what lets the key be derived again on the next unlock.
/// </remarks>
public sealed class VaultKdfParameters
{
    /// <summary>
    /// PBKDF2's one lane, stated rather than left implied.
    /// </summary>
    public const int Pbkdf2Parallelism = 1;

    /// <summary>The salt this vault's master-password key was derived from, or empty when there is none.</summary>
    private readonly byte[] _salt;

    /// <summary>The empty salt of parameters without a key derivation.</summary>
    private static readonly byte[] NoSalt = Array.Empty<byte>();

    /// <summary>
    /// Private, so every instance comes from None or from a factory that has checked salt length
    /// and cost ranges.
    /// </summary>
    private VaultKdfParameters(
        VaultKdfAlgorithm algorithm, byte[] salt, int iterations, int memoryKibibytes, int parallelism)
    {
        Algorithm = algorithm;
        // Held as given. The factories pass a fresh copy, and None passes the shared empty array.
        // Salt exposes it read-only.
        _salt = salt;
        Iterations = iterations;
        MemoryKibibytes = memoryKibibytes;
        Parallelism = parallelism;
    }

    /// <summary>Parameters for a file without a key derivation: no salt and no cost.</summary>
    public static VaultKdfParameters None { get; } = new(VaultKdfAlgorithm.None, NoSalt, 0, 0, 0);

    /// <summary>What the file is protected with (<c>None</c> for a key-sealed file).</summary>
    public VaultKdfAlgorithm Algorithm { get; }

    /// <summary>The 16-byte salt the key was derived from. Empty when <see cref="Algorithm"/> is <c>None</c>.</summary>
    public ReadOnlyMemory<byte> Salt => _salt;

    /// <summary>The iteration (PBKDF2) or pass (Argon2id) count. <c>0</c> when there is none.</summary>
    public int Iterations { get; }

    /// <summary>The Argon2id memory cost in KiB. <c>0</c> for PBKDF2 and when there is no derivation.</summary>
    public int MemoryKibibytes { get; }

    /// <summary>The lane count: <c>1</c> for PBKDF2, <c>0</c> when there is no derivation.</summary>
    public int Parallelism { get; }

    /// <summary><c>true</c> for a master-password file; <c>false</c> for a key-sealed one.</summary>
    public bool IsPasswordDerived => Algorithm != VaultKdfAlgorithm.None;

    /// <summary>
    /// <c>true</c> for PBKDF2-HMAC-SHA512 at <see cref="VaultKeyDerivation.MinimumPbkdf2Iterations"/> or more
    /// iterations; <c>false</c> for anything weaker or different.
    /// </summary>
    public bool MeetsCurrentStrength =>
        Algorithm == VaultKdfAlgorithm.Pbkdf2HmacSha512
        && Iterations >= VaultKeyDerivation.MinimumPbkdf2Iterations;

    /// <summary>
    /// Parameters for <b>creating</b> a brand-new vault file: PBKDF2-HMAC-SHA512 at
    /// <see cref="VaultKeyDerivation.DefaultPbkdf2Iterations"/>, with a fresh random salt.
    /// </summary>
    /// <remarks>
    /// PBKDF2 because it is the one algorithm this build can run. A different salt per create, so two vaults
    /// with the same password get unrelated keys.
    /// </remarks>
    public static VaultKdfParameters CreateForNewVault() =>
        Pbkdf2HmacSha512(VaultKeyDerivation.CreateSalt(), VaultKeyDerivation.DefaultPbkdf2Iterations);

    /// <summary>
    /// Parameters for a PBKDF2-HMAC-SHA512 derivation with this exact <paramref name="salt"/> and
    /// <paramref name="iterations"/>. The salt is copied, and a copy is all this holds.
    /// </summary>
    public static VaultKdfParameters Pbkdf2HmacSha512(ReadOnlySpan<byte> salt, int iterations)
    {
        // The salt is checked first, so a wrong-length salt is reported even when the count is
        // also out of range.
        RequireSalt(salt);
        if (iterations < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(iterations), iterations, "PBKDF2 runs at least one iteration.");
        }

        // Example: 10,000,001 iterations is refused, while 10,000,000 is accepted.
        RequireIterationsAreAffordable(iterations);

        // PBKDF2 has no memory cost, so it is 0. Parallelism is always 1.
        return new VaultKdfParameters(
            VaultKdfAlgorithm.Pbkdf2HmacSha512, salt.ToArray(), iterations, 0, Pbkdf2Parallelism);
    }

    /// <summary>
    /// Parameters for an Argon2id derivation. Nothing in this build derives one, but a file naming it is
    /// recognisable and refused rather than opened as some other algorithm.
    /// Everything that makes such a value well-formed is checked - the same salt rule, a positive pass
    /// count under the same ceiling, between 1 and <see cref="VaultKeyDerivation.MaximumParallelism"/> lanes,
    /// at least eight KiB per lane, and no more than <see cref="VaultKeyDerivation.MaximumMemoryKibibytes"/> KiB.
    /// </summary>
    public static VaultKdfParameters Argon2id(
        ReadOnlySpan<byte> salt, int iterations, int memoryKibibytes, int parallelism)
    {
        RequireSalt(salt);
        if (iterations < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(iterations), iterations, "Argon2id runs at least one pass.");
        }

        RequireIterationsAreAffordable(iterations);
        // Lanes are checked before memory, so 8 × parallelism is at most 8 × 255 = 2,040 and
        // cannot overflow.
        if (parallelism < 1
            || parallelism > VaultKeyDerivation.MaximumParallelism)
        {
            throw new ArgumentOutOfRangeException(
                nameof(parallelism), parallelism,
                $"Argon2id uses between 1 and {VaultKeyDerivation.MaximumParallelism} lanes.");
        }

        // Example: 4 lanes need at least 32 KiB.
        if (memoryKibibytes < 8 * parallelism)
        {
            throw new ArgumentOutOfRangeException(
                nameof(memoryKibibytes), memoryKibibytes,
                $"Argon2id needs at least {8 * parallelism} KiB for {
                    parallelism} lanes.");
        }

        // 4,194,304 KiB is 4 GiB, the largest cost a file may ask for.
        if (memoryKibibytes > VaultKeyDerivation.MaximumMemoryKibibytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(memoryKibibytes), memoryKibibytes,
                $"A credential vault will not ask for more than {
                    VaultKeyDerivation.MaximumMemoryKibibytes:N0} KiB to open itself.");
        }

        return new VaultKdfParameters(
            VaultKdfAlgorithm.Argon2id, salt.ToArray(), iterations, memoryKibibytes, parallelism);
    }

    /// <inheritdoc />
    public override string ToString() =>
        Algorithm is not VaultKdfAlgorithm.None
            ? $"{Algorithm}, {Iterations:N0} iterations, {MemoryKibibytes:N0} KiB, {Parallelism} lanes"
            : "no key derivation";

    /// <exception cref="ArgumentException"><paramref name="salt"/> is not <see cref="VaultKeyDerivation.SaltSizeBytes"/> bytes.</exception>
    private static void RequireSalt(ReadOnlySpan<byte> salt)
    {
        // Exactly 16 bytes. Shorter and longer salts are both refused.
        if (salt.Length != VaultKeyDerivation.SaltSizeBytes)
        {
            throw new ArgumentException(
                $"A vault salt is exactly {VaultKeyDerivation.SaltSizeBytes} bytes and this one is {
                    salt.Length}.", nameof(salt));
        }
    }

    /// <summary>
    /// Refuses an iteration count above <see cref="VaultKeyDerivation.MaximumIterations"/>, so a damaged or
    /// hostile count cannot make opening a file hang.
    /// </summary>
    private static void RequireIterationsAreAffordable(int iterations)
    {
        // Shared by both algorithms, so a pass count and an iteration count have the same ceiling.
        if (iterations > VaultKeyDerivation.MaximumIterations)
        {
            throw new ArgumentOutOfRangeException(
                nameof(iterations), iterations,
                $"A credential vault will not run more than {VaultKeyDerivation.MaximumIterations:N0} iterations to " +
                $"open itself, so a damaged or hostile count cannot hang Allalin instead of reporting a bad vault.");
        }
    }
}
