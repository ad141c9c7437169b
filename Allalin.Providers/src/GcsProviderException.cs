using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// A Google Cloud Storage failure carrying a provider-neutral reason and a prescribed scope.
/// </summary>
/// <remarks>
/// The neutral <see cref="ProviderException.Reason"/> is what callers — including the UI, which lives
/// behind interfaces — should branch on. The message and the inner exception exist for the person
/// reading them, not for recovery logic.
/// </remarks>
/// <seealso cref="GcsErrorMapping"/>
public sealed class GcsProviderException : ProviderException
{
    /// <summary>
    /// Initializes a new <see cref="GcsProviderException"/>.
    /// </summary>
    /// <param name="reason">The neutral classification of the failure.</param>
    /// <param name="message">A user-facing message, specific about what the user should check next.</param>
    /// <param name="innerException">The underlying exception, if any.</param>
    /// <param name="scope">Whether the advice is about the connection or the operation on it.</param>
    public GcsProviderException(
        ErrorReason reason,
        string message,
        Exception? innerException = null,
        FailureScope scope = FailureScope.Endpoint)
        : base(reason, message, innerException, scope)
    {
    }
}
