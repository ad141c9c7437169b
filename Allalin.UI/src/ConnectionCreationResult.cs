namespace Allalin.UI;

/// <summary>
/// The outcome of adding a connection: its id, or UI-ready text saying why it was not added.
/// </summary>
public sealed class ConnectionCreationResult
{
    private ConnectionCreationResult(bool succeeded, Guid? connectionId, string? message)
    {
        Succeeded = succeeded;
        ConnectionId = connectionId;
        Message = message;
    }

    public bool Succeeded { get; }

    /// <summary>The new connection's id; null when it was not added.</summary>
    public Guid? ConnectionId { get; }

    /// <summary>Why the connection was not added; null on success.</summary>
    public string? Message { get; }

    public static ConnectionCreationResult Success(Guid connectionId) => new(true, connectionId, null);

    public static ConnectionCreationResult Failure(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new ConnectionCreationResult(false, null, message);
    }

    public override string ToString() => Succeeded ? $"Connection {ConnectionId} added" : $"Connection not added: {Message}";
}
