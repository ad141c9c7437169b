namespace Allalin.UI;

/// <summary>
/// The outcome of changing or removing a connection: a fixed value rather than an exception, so an ordinary
/// refusal shows as inline feedback.
/// </summary>
public sealed class ConnectionChangeResult
{
    private static readonly ConnectionChangeResult SuccessResult = new(true, null);

    private ConnectionChangeResult(bool succeeded, string? message)
    {
        Succeeded = succeeded;
        Message = message;
    }

    public bool Succeeded { get; }

    /// <summary>Why the change did not take effect, in UI-ready text; null on success.</summary>
    public string? Message { get; }

    public static ConnectionChangeResult Success() => SuccessResult;

    public static ConnectionChangeResult Failure(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new ConnectionChangeResult(false, message);
    }

    public override string ToString() => Succeeded ? "Connection changed" : $"Connection unchanged: {Message}";
}
