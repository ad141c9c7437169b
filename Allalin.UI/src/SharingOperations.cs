using Allalin.Core;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>
/// A trusted device the owner could share with, together with whether they are already able to reach it and, if
/// so, through what.
/// </summary>
/// <param name="Device">The device the row is about.</param>
/// <param name="Role">The role the device holds.</param>
/// <param name="Permissions">The concrete permissions the device holds.</param>
/// <param name="IsThroughWorkspace">Whether the role comes through a workspace rather than being held on the connection directly.</param>
/// <param name="Invitation">The pending invitation to the device, or <see langword="null"/> when there is none.</param>
/// <param name="IsInvitationExpired">Whether <paramref name="Invitation"/> has lapsed without being redeemed.</param>
public sealed record ConnectionRecipient(
    TrustedDevice Device,
    SharingRole Role,
    SharingPermissions Permissions,
    bool IsThroughWorkspace,
    SharingInvitation? Invitation,
    bool IsInvitationExpired = false);

/// <summary>Whether the local relay was reachable for one recipient when an invitation was sent.</summary>
/// <param name="DeviceId">The recipient the attempt was for.</param>
/// <param name="Delivered">
/// Whether the recipient's inbox was reached.
/// </param>
public sealed record SharingDelivery(Guid DeviceId, bool Delivered);
