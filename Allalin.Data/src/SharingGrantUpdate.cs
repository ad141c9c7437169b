using Allalin.Core;

namespace Allalin.Data;

/// <summary>
///     The settings a host changes on a <see cref="SharingGrant"/> it has already issued; applied in one save by
///     <see cref="SharingGrantRepository.UpdateAsync"/>.
/// </summary>
/// <remarks>
///     A host may only move <em>down</em> from the preset that is currently issued — to <see cref="SharingRole.Viewer"/> or,
///     for a connection that already shares its secrets, to <see cref="SharingRole.ReadOnly"/>. Asking for a more capable
///     preset, or for custom permissions that grant more than the issued preset, is ignored rather than applied: that
///     direction would hand out capability the grant was never issued with, which the host app instead makes as a fresh offer
///     the device has to accept.
/// </remarks>
/// <param name="Scope">The scope of the grant to change — a whole connection or one folder beneath it.</param>
/// <param name="ScopeId">The id of that connection or folder.</param>
/// <param name="Role">The preset to move the grant to, or <see langword="null"/> to leave the issued preset as it is.</param>
/// <param name="CustomPermissions">
///     The permissions to apply: the preset's own when <paramref name="Role"/> is given, or the grant's custom permission
///     set when it is <see cref="SharingRole.Custom"/>.
/// </param>
public sealed record SharingGrantUpdate(
    SharingScope Scope,
    Guid ScopeId,
    SharingRole? Role,
    SharingPermissions CustomPermissions = SharingPermissions.None);
