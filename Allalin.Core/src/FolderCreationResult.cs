namespace Allalin.Core;

/// <summary>What a folder-creation request did: created the folder, found it already there, or failed.</summary>
public sealed record FolderCreationResult
{
    private static readonly FolderCreationResult CreatedInstance = new(FolderCreationOutcome.Created, null, null);
    private static readonly FolderCreationResult AlreadyExistsInstance = new(FolderCreationOutcome.AlreadyExists, null, null);

    private FolderCreationResult(FolderCreationOutcome outcome, ErrorReason? reason, string? errorMessage)
    {
        Outcome = outcome;
        Reason = reason;
        ErrorMessage = errorMessage;
    }

    public FolderCreationOutcome Outcome { get; }

    /// <summary>Why a failed creation failed.</summary>
    public ErrorReason? Reason { get; }

    /// <summary>What a failed creation reported.</summary>
    public string? ErrorMessage { get; }

    /// <summary>Whether the folder is there now, made by this request or before it.</summary>
    public bool IsSuccess => Outcome is FolderCreationOutcome.Created or FolderCreationOutcome.AlreadyExists;

    public static FolderCreationResult Created() => CreatedInstance;

    public static FolderCreationResult AlreadyExists() => AlreadyExistsInstance;

    public static FolderCreationResult Failed(ErrorReason reason, string errorMessage)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(errorMessage);
        return new FolderCreationResult(FolderCreationOutcome.Failed, reason, errorMessage);
    }
}
