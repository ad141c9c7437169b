namespace Allalin.Security;

/// <summary>
/// Thrown when the credential vault cannot be opened because the environment is missing something
/// the vault depends on.
/// </summary>
/// <remarks>
/// <para>
/// This is its own exception type, rather than a generic <see cref="InvalidOperationException"/>,
/// because the remediation both the service and the headless client need to show depends on which
/// case it was: a session that is missing entirely needs a session logged in, while a Secret Service
/// that is missing needs the matching package installed. Treating them as one error would force the
/// user to guess which of the two they were looking at.
/// </para>
/// <para>
/// The message is meant to be displayed verbatim to a person and must never carry a credential, a
/// key, or anything else the vault itself refused to reveal. It currently names only which
/// operating-system service is missing and what it needs, and that must stay true: the moment it
/// starts to include what the vault last held, the whole point of the encrypted vault file is gone.
/// </para>
/// </remarks>
public sealed class CredentialVaultUnavailableException : Exception
{
    /// <summary>
    /// The message is shown to a person as it stands, so it must only ever name the missing service
    /// and what it needs.
    /// </summary>
    public CredentialVaultUnavailableException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// The inner exception keeps the low-level cause for logs while the message stays the
    /// user-facing text.
    /// </summary>
    public CredentialVaultUnavailableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
