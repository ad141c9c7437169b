namespace Allalin.UI;

/// <summary>
/// A connection's provider could not be opened. The message is written for the user and already says why.
/// </summary>
public sealed class ProviderUnavailableException : Exception
{
    public ProviderUnavailableException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
