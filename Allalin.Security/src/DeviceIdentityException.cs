namespace Allalin.Security;

/// <summary>
/// Thrown when a stored device identity cannot be read back faithfully.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="DeviceIdentity.FromVaultValues"/> wraps whatever its underlying decoding and PKCS#8
/// imports throw as this, rather than letting it surface bare: which bytes failed to import must not
/// make it into a message shown to a person, and the "damaged copy, left as it was" policy below has
/// one place to put it.
/// </para>
/// </remarks>
public sealed class DeviceIdentityException : Exception
{
    /// <summary>
    /// What a person is shown in place of the underlying error.
    /// </summary>
    /// <remarks>
    /// Stating the policy — not merely that something failed — is the point: a user who sees a bare
    /// exception has no reason to believe their device has not been quietly re-keyed by it. Every
    /// caller that surfaces this message gets the same text, so a grep for a caller that prints
    /// its own wording finds the places that need checking rather than the whole codebase.
    /// </remarks>
    public const string DamagedMessage = "Allalin found this device's identity in the credential vault " +
        "but could not read it. It has been left as it is rather than replaced, because a new identity " +
        "would no longer match the one other devices know.";

    /// <summary>
    /// Callers are expected to pass DamagedMessage so every surface shows the same wording.
    /// </summary>
    public DeviceIdentityException(string message) : base(message)
    {
    }

    public DeviceIdentityException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
