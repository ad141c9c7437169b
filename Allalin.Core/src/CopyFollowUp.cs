#nullable enable

namespace Allalin.Core;

/// <summary>
/// Where a copy placed its content: the destination connection and the destination path.
/// </summary>
public sealed record CopyFollowUp
{
    /// <summary>The connection the copy wrote to, by its id.</summary>
    public Guid DestinationConnectionId { get; }

    /// <summary>The destination path the copy wrote.</summary>
    public string DestinationPath { get; }

    /// <summary>
    /// Private so that both factories enforce a non-empty id and a non-blank path.
    /// </summary>
    private CopyFollowUp(Guid destinationConnectionId, string destinationPath)
    {
        DestinationConnectionId = destinationConnectionId;
        DestinationPath = destinationPath;
    }

    /// <summary>A follow-up naming where a copy wrote.</summary>
    public static CopyFollowUp Create(Guid destinationConnectionId, string destinationPath)
    {
        // Create throws for the same inputs for which TryCreate returns null.
        if (destinationConnectionId == Guid.Empty)
        {
            throw new ArgumentException("Destination connection id must not be empty.", nameof(destinationConnectionId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        return new CopyFollowUp(destinationConnectionId, destinationPath);
    }

    /// <summary>
    /// A follow-up for an identified destination, or <see langword="null"/> where either part of
    /// the identity is missing or empty.
    /// </summary>
    public static CopyFollowUp? TryCreate(Guid? destinationConnectionId, string? destinationPath)
    {
        // A whitespace-only path counts as missing, as does a null or empty id.
        return destinationConnectionId is { } id && id != Guid.Empty && !string.IsNullOrWhiteSpace(destinationPath)
            ? new CopyFollowUp(id, destinationPath)
            : null;
    }
}
