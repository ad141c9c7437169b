namespace Allalin.Security;

/// <summary>
/// A vault file that does not exist yet, together with the Recovery Key that unlocks the
/// master password derived for it.
/// </summary>
/// <remarks>
/// The key is available exactly once, so it has to be shown to the user and confirmed as
/// saved before the file is committed.
/// </remarks>
public sealed class NewVault
{
    /// <summary>
    /// The file bytes are kept as given, without copying, so the caller must not reuse the array.
    /// </summary>
    internal NewVault(byte[] file, RecoveryKey recoveryKey)
    {
        File = file;
        RecoveryKey = recoveryKey;
    }

    /// <summary>The bytes to write to the vault file location.</summary>
    public ReadOnlyMemory<byte> File { get; }

    /// <summary>The Recovery Key. Shown once; it is never written anywhere.</summary>
    public RecoveryKey RecoveryKey { get; }

    /// <summary>
    /// Reports only the size, so logging this object never exposes the file or the key.
    /// </summary>
    public override string ToString()
        => $"A new credential vault of {File.Length} bytes, and its Recovery Key, which is shown once and never stored.";
}
