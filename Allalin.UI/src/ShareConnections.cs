namespace Allalin.UI;

/// <summary>
///     Where an invitation to one recipient stands.
/// </summary>
public enum SharedRecipientStatus
{
    /// <summary>
    /// NoInvitation is zero, so a recipient nobody invited reads as such by default.
    /// </summary>
    NoInvitation = 0,
    Waiting,
    Delivered,
    Accepted,
    Declined,
    Expired
}

/// <summary>What is being shared.</summary>
public enum SharedResourceKind
{
    /// <summary>
    /// Workspace is zero, the kind assumed when none is set.
    /// </summary>
    Workspace = 0,
    Connection
}

/// <summary>
///     What the recipient's answer came to, as the shared connection dialog says it. <see cref="Failed" /> and
///     <see cref="OwnerUnavailable" /> are kept apart because they mean different things.
/// </summary>
public enum SharingInvitationResult
{
    /// <summary>
    /// Accepted is zero, so an unset result reads as acceptance; set it explicitly everywhere.
    /// </summary>
    Accepted = 0,
    Declined,
    Expired,
    Revoked,
    OfferChanged,
    OwnerUnavailable,
    NotWaiting,
    Failed
}
