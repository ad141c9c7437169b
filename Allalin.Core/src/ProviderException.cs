namespace Allalin.Core;

/// <summary>
/// A provider's failure, carrying the shared <see cref="ErrorReason"/> and how far it reaches
/// (<see cref="Scope"/>), so callers and telemetry can tell failures apart without knowing the provider.
/// </summary>
public class ProviderException : Exception
{
    public ProviderException(
        ErrorReason reason,
        string message,
        Exception? innerException = null,
        FailureScope scope = FailureScope.Unknown)
        : base(message, innerException)
    {
        Reason = reason;
        Scope = scope;
    }

    public ErrorReason Reason { get; }

    public FailureScope Scope { get; }
}
