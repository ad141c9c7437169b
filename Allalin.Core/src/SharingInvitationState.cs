namespace Allalin.Core;

/// <summary>Where an owner's <see cref="SharingInvitation"/> stands.</summary>
public enum SharingInvitationState
{
    /// <summary>
    /// Pending is the zero value: the invitation has not reached the device yet.
    /// </summary>
    Pending,
    Delivered,
    Accepted,
    Declined,
}
