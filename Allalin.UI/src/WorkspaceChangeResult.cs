namespace Allalin.UI;

/// <summary>
/// The outcome of a Workspace switch or one of the Workspace manager's
/// changes. A fixed value rather than an exception, so that an ordinary
/// refusal can be surfaced as inline feedback rather than an unexpected fault.
/// </summary>
public sealed class WorkspaceChangeResult
{
    /// <summary>
    /// One shared instance serves every plain success, since the type is immutable.
    /// </summary>
    private static readonly WorkspaceChangeResult SuccessResult =
        new(true, null, null);

    /// <summary>
    /// Succeeded with a null Message, or failed with a non-null one: the factories are the only way
    /// to build an instance, and they keep this pairing.
    /// </summary>
    private WorkspaceChangeResult(bool succeeded, Guid? workspaceId, string? message)
    {
        Succeeded = succeeded;
        WorkspaceId = workspaceId;
        Message = message;
    }

    /// <summary>Whether the change took effect.</summary>
    public bool Succeeded { get; }

    /// <summary>
    /// The Workspace changed to or created, when that is meaningful: <em>null</em>
    /// for a plain rename or a delete, where no id is the answer.
    /// </summary>
    public Guid? WorkspaceId { get; }

    /// <summary>
    /// Why the change did not take effect, in UI-ready text;
    /// <em>null</em> on success.
    /// </summary>
    public string? Message { get; }

    /// <summary>A completed change in which nothing is in question.</summary>
    public static WorkspaceChangeResult Success() => SuccessResult;

    /// <summary>A change that created the Workspace.</summary>
    public static WorkspaceChangeResult Created(Guid workspaceId)
    {
        // An empty id would be indistinguishable from no id, so Created demands a real one.
        if (workspaceId == Guid.Empty)
        {
            throw new ArgumentException("A created Workspace must have an id.", nameof(workspaceId));
        }

        return new WorkspaceChangeResult(true, workspaceId, null);
    }

    /// <summary>A refused change, with UI-ready text.</summary>
    public static WorkspaceChangeResult Failure(string message)
    {
        // A refusal always carries displayable text; blank or null message throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new WorkspaceChangeResult(false, null, message);
    }

    /// <inheritdoc />
    public override string ToString() =>
        Succeeded ? "Workspace changed" : $"Workspace unchanged: {Message}";
}
