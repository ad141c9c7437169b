namespace Allalin.Core;

/// <summary>
/// Everything the service needs in order to decide whether one peer's one call is allowed: which broker
/// operation it is, which Connection it is aimed at, which other Connection it would write through,
/// and whether the body declares side effects the operation would not otherwise have.
/// </summary>
public sealed record SharingAccessRequest
{
    /// <summary>
    /// Describes a request with no side effect beyond the operation itself.
    /// </summary>
    public SharingAccessRequest(
        SharingOperation operation,
        Guid connectionId,
        Guid? targetConnectionId = null,
        bool replacesExisting = false,
        bool createsFolders = false)
    {
        if (!Enum.IsDefined(operation))
        {
            throw new ArgumentOutOfRangeException(nameof(operation), operation, "Unknown sharing operation.");
        }

        // An empty Guid is rejected for the source and, further down, for the target as well.
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("A sharing request needs a Connection.", nameof(connectionId));
        }

        if (targetConnectionId == Guid.Empty)
        {
            throw new ArgumentException("A target Connection cannot be empty.", nameof(targetConnectionId));
        }

        // This uses the operation as given, before a target equal to the source is reduced to
        // null.
        if (targetConnectionId is not null && !CanTargetAnotherConnection(operation))
        {
            throw new ArgumentException(
                "Only moves and copies can write to another Connection.",
                nameof(targetConnectionId));
        }

        if (replacesExisting && !CanReplace(operation))
        {
            throw new ArgumentException(
                "This operation never replaces an existing item.",
                nameof(replacesExisting));
        }

        if (createsFolders && !CanCreateFolders(operation))
        {
            throw new ArgumentException("This operation never creates folders.", nameof(createsFolders));
        }

        Operation = operation;
        ConnectionId = connectionId;

        // A transfer between a Connection and itself does not involve another Connection.
        TargetConnectionId = targetConnectionId == connectionId ? null : targetConnectionId;
        ReplacesExisting = replacesExisting;
        CreatesFolders = createsFolders;
    }

    /// <summary>
    /// The broker operation being requested.
    /// </summary>
    public SharingOperation Operation { get; }

    /// <summary>
    /// The Connection the operation acts on.
    /// </summary>
    public Guid ConnectionId { get; }

    /// <summary>
    /// The other Connection a move or copy writes into; <c>null</c> when the operation does not move anything.
    /// </summary>
    public Guid? TargetConnectionId { get; }

    /// <summary>
    /// Whether the body may replace an item already at the target.
    /// </summary>
    public bool ReplacesExisting { get; }

    /// <summary>
    /// Whether the body may create folders on the target.
    /// </summary>
    public bool CreatesFolders { get; }

    /// <summary>
    /// Whether <paramref name="operation"/> is one a second Connection can take part in; only
    /// moves and copies perform work on more than one Connection.
    /// </summary>
    public static bool CanTargetAnotherConnection(SharingOperation operation) => operation is
        SharingOperation.Move or
        SharingOperation.Copy;

    /// <summary>
    /// Whether <paramref name="operation"/> ever replaces an existing target item.
    /// </summary>
    public static bool CanReplace(SharingOperation operation) => operation is
        SharingOperation.Upload or
        SharingOperation.Rename or
        SharingOperation.Move or
        SharingOperation.Copy;

    /// <summary>
    /// Whether <paramref name="operation"/> ever creates folders on the target.
    /// </summary>
    public static bool CanCreateFolders(SharingOperation operation) => operation is
        SharingOperation.Upload or
        SharingOperation.CreateFolder or
        SharingOperation.Move or
        SharingOperation.Copy;
}
