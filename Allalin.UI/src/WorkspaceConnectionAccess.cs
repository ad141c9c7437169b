using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// One Workspace connection and the sharing intent it should carry into the
/// sharing window.
/// </summary>
/// <param name="ConnectionId">The connection to set up, or refine.</param>
/// <param name="Role">
/// A starting role for a connection this recipient does not use yet;
/// <see langword="null"/> for a connection already in use, so its current
/// rules are shown untouched.
/// </param>
/// <param name="CustomPermissions">The permissions behind <paramref name="Role"/>.</param>
public sealed record WorkspaceConnectionAccess(
    Guid ConnectionId,
    SharingRole? Role,
    SharingPermissions CustomPermissions = SharingPermissions.None);
