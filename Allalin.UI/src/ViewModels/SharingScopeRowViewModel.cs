/*
 * A view model for one row of a share-access matrix, with a role picker and seven permission
 * checkboxes. The factory methods build a workspace default, a connection or a device's workspace
 * row, each with its own list of picker roles. The constructor marks the option for the current
 * role as both saved and selected. Checkbox setters go through SetCustom, which normalizes the set
 * and raises change notifications for every property derived from it. HasChanged compares against
 * the saved state until MarkSaved records a new one.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One sharing scope (the workspace row, or a single connection row) in a share-access matrix.
///
/// Exposes a <see cref="SharingRoleOption"/> picker (the roles a user can choose from, with their descriptions)
/// plus the seven plain-language permission checkboxes. Choosing Custom seeds those checkboxes from the
/// previously selected role's permissions.
/// </summary>
public sealed partial class SharingScopeRowViewModel : ViewModelBase
{
    /// <summary>
    /// The option chosen at construction or at the last MarkSaved, compared by reference in
    /// HasChanged.
    /// </summary>
    private SharingRoleOption _savedRole;
    private SharingPermissions _savedCustom;
    /// <summary>
    /// The live checkbox set. It is kept while another role is selected, so switching back to
    /// Custom shows the earlier edits again.
    /// </summary>
    private SharingPermissions _custom;
    public static readonly IReadOnlyList<SharingRole> OfferedRoles =
    [
        SharingRole.ReadOnly,
        SharingRole.ReadWrite,
        SharingRole.Custom,
    ];

    /// <summary>
    /// The null entry leaves a connection unshared; SameAsWorkspace lets it follow the workspace
    /// default instead of holding its own role.
    /// </summary>
    public static readonly IReadOnlyList<SharingRole?> ConnectionRoles =
        [null, SharingRole.SameAsWorkspace, .. OfferedRoles];

    /// <summary>
    /// A role outside OfferedRoles, such as NoAccess, becomes ReadWrite. This picker has no null
    /// entry, so the constructor's First would otherwise throw.
    /// </summary>
    public static SharingScopeRowViewModel ForWorkspaceDefault(
        Guid workspaceId,
        string name,
        SharingRole role,
        SharingPermissions permissions = SharingPermissions.None) =>
        new(
            SharingScope.Workspace, workspaceId, name,
            [
                .. OfferedRoles.Select(offered => (SharingRole?)offered),
            ],
            OfferedRoles.Contains(role) ? role : SharingRole.ReadWrite,
            permissions);

    /// <summary>
    /// NoAccess is mapped to null so that it matches the unshared entry. Any other role missing
    /// from ConnectionRoles makes the constructor throw.
    /// </summary>
    public static SharingScopeRowViewModel ForWorkspaceConnection(
        Guid connectionId,
        string name,
        SharingRole? role,
        SharingPermissions permissions = SharingPermissions.None) =>
        new(
            SharingScope.Connection, connectionId, name, ConnectionRoles,
            role == SharingRole.NoAccess ? null : role, permissions);

    /// <summary>A workspace a paired device may be given or not, as its permissions list it.</summary>
    public static SharingScopeRowViewModel ForWorkspace(
        Guid workspaceId,
        string name,
        SharingRole? role,
        SharingPermissions permissions = SharingPermissions.None) =>
        new(
            SharingScope.Workspace, workspaceId, name, [null, .. OfferedRoles],
            role == SharingRole.NoAccess ? null : role, permissions);
    /// <summary>
    /// Nothing in this class adds to this collection.
    /// </summary>
    public ObservableCollection<SharingScopeRowViewModel> Connections { get; } = [];

    private SharingScopeRowViewModel(
        SharingScope scope, Guid id, string name,
        IReadOnlyList<SharingRole?> roles, SharingRole? current, SharingPermissions permissions)
    {
        ArgumentNullException.ThrowIfNull(name);
        Scope = scope;
        Id = id;
        Name = name;
        // Each option is built with this row's scope.
        RoleOptions = [.. roles.Select(role => new SharingRoleOption(role, scope))];
        // First throws InvalidOperationException when no option holds current, so each factory
        // must pass a role found in its list.
        _savedRole = RoleOptions.First(option => option.Role == current);
        // Permissions are kept only for a Custom role. Otherwise the set starts at None, which
        // lets OnSelectedRoleChanging seed it later.
        _custom = _savedCustom = current == SharingRole.Custom
            ? SharingRoles.Normalize(permissions)
            : SharingPermissions.None;
        // This goes through the generated property, so the changing hook and the notifications
        // both run.
        SelectedRole = _savedRole;
    }

    /// <summary>
    /// An unselected row or the null entry yields None. Any other role is resolved by SharingRoles,
    /// which gets the custom set to use for Custom.
    /// </summary>
    public SharingPermissions SelectedPermissions =>
        SelectedRole?.Role is SharingRole role
            ? SharingRoles.PermissionsOf(role, _custom)
            : SharingPermissions.None;

    public SharingScope Scope { get; }
    public Guid Id { get; }
    public string Name { get; }
    public bool IsWorkspace => Scope == SharingScope.Workspace;
    public IReadOnlyList<SharingRoleOption> RoleOptions { get; }
    public bool IsCustom => SelectedRole?.Role == SharingRole.Custom;
    /// <summary>
    /// This is false for both the null entry and NoAccess.
    /// </summary>
    public bool IsShared => SelectedRole?.Role is SharingRole role && role != SharingRole.NoAccess;

    public SharingPermissions CustomPermissions => _custom;
    /// <summary>
    /// Custom edits count only while Custom is selected, so a changed _custom under another role
    /// does not mark the row changed.
    /// </summary>
    public bool HasChanged =>
        SelectedRole != _savedRole ||
        (IsCustom && _custom != _savedCustom);

    public string AccessName => SharingPermissionsText.AccessNameFor(Name);
    public string ConnectionsName => SharingPermissionsText.ConnectionsNameFor(Name);
    public string BrowseText => SharingPermissionsText.BrowseText;
    public string DownloadText => SharingPermissionsText.DownloadText;
    public string UploadText => SharingPermissionsText.UploadText;
    public string CreateFolderText => SharingPermissionsText.CreateFolderText;
    public string RenameText => SharingPermissionsText.RenameText;
    public string MoveText => SharingPermissionsText.MoveText;
    public string DeleteText => SharingPermissionsText.DeleteText;
    /// <summary>
    /// Each checkbox gets a name built from its permission and the row's Name.
    /// </summary>
    public string BrowseName => SharingPermissionsText.PermissionNameFor(SharingPermissions.Browse, Name);
    public string DownloadName => SharingPermissionsText.PermissionNameFor(SharingPermissions.Download, Name);
    public string UploadName => SharingPermissionsText.PermissionNameFor(SharingPermissions.Upload, Name);
    public string CreateFolderName => SharingPermissionsText.PermissionNameFor(SharingPermissions.CreateFolder, Name);
    public string RenameName => SharingPermissionsText.PermissionNameFor(SharingPermissions.Rename, Name);
    public string MoveName => SharingPermissionsText.PermissionNameFor(SharingPermissions.Move, Name);
    public string DeleteName => SharingPermissionsText.PermissionNameFor(SharingPermissions.Delete, Name);
    /// <summary>
    /// Each checkbox reads _custom directly, whatever role is selected, and writes through
    /// SetCustom.
    /// </summary>
    public bool AllowBrowse
    {
        get => _custom.HasFlag(SharingPermissions.Browse);
        set => SetCustom(SharingPermissions.Browse, value);
    }

    public bool AllowDownload
    {
        get => _custom.HasFlag(SharingPermissions.Download);
        set => SetCustom(SharingPermissions.Download, value);
    }

    public bool AllowUpload
    {
        get => _custom.HasFlag(SharingPermissions.Upload);
        set => SetCustom(SharingPermissions.Upload, value);
    }

    public bool AllowCreateFolder
    {
        get => _custom.HasFlag(SharingPermissions.CreateFolder);
        set => SetCustom(SharingPermissions.CreateFolder, value);
    }

    public bool AllowRename
    {
        get => _custom.HasFlag(SharingPermissions.Rename);
        set => SetCustom(SharingPermissions.Rename, value);
    }

    public bool AllowMove
    {
        get => _custom.HasFlag(SharingPermissions.Move);
        set => SetCustom(SharingPermissions.Move, value);
    }

    public bool AllowDelete
    {
        get => _custom.HasFlag(SharingPermissions.Delete);
        set => SetCustom(SharingPermissions.Delete, value);
    }

    /// <summary>
    /// The generated SelectedRole property also notifies each listed dependent whenever the
    /// selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom), nameof(IsShared), nameof(SelectedPermissions), nameof(HasChanged))]
    private SharingRoleOption? selectedRole;

    /// <summary>
    /// A selection is required. Role can still be null for an unshared row, and permissions are
    /// sent only for Custom.
    /// </summary>
    public SharingGrantUpdate ToUpdate() =>
        new(Scope, Id, SelectedRole!.Role, IsCustom ? _custom : SharingPermissions.None);

    /// <summary>Record the current picker selection as the saved state (a save has been confirmed). After
    /// this <see cref="HasChanged"/> is false until something is edited again.</summary>
    internal void MarkSaved()
    {
        // Only HasChanged is notified, because the selection and the custom set themselves do not
        // change.
        _savedRole = SelectedRole!;
        _savedCustom = _custom;
        OnPropertyChanged(nameof(HasChanged));
    }

    /// <summary>
    /// Example: with Browse and Download set, clearing Browse leaves None, so unchecking Browse
    /// clears every box.
    /// </summary>
    private void SetCustom(SharingPermissions permission, bool allowed)
    {
        var permissions = allowed
            ? _custom | permission
            : _custom & ~permission;
        if (permission == SharingPermissions.Browse && !allowed)
            permissions = SharingPermissions.None;
        // Normalization runs after the Browse rule, so the equality check below sees its result.
        permissions = SharingRoles.Normalize(permissions);
        // An unchanged result raises no notifications.
        if (permissions == _custom)
            return;
        _custom = permissions;
        RaisePermissionsChanged();
    }

    /// <summary>
    /// All seven checkboxes are notified, because the Browse rule or normalization can change
    /// several of them at once.
    /// </summary>
    private void RaisePermissionsChanged()
    {
        OnPropertyChanged(nameof(AllowBrowse));
        OnPropertyChanged(nameof(AllowDownload));
        OnPropertyChanged(nameof(AllowUpload));
        OnPropertyChanged(nameof(AllowCreateFolder));
        OnPropertyChanged(nameof(AllowRename));
        OnPropertyChanged(nameof(AllowMove));
        OnPropertyChanged(nameof(AllowDelete));
        OnPropertyChanged(nameof(CustomPermissions));
        OnPropertyChanged(nameof(SelectedPermissions));
        OnPropertyChanged(nameof(HasChanged));
    }

    /// <summary>
    /// This runs before the field changes, so oldValue is still the outgoing option.
    /// </summary>
    partial void OnSelectedRoleChanging(SharingRoleOption? oldValue, SharingRoleOption? newValue)
    {
        // Seeding happens only when entering Custom from a non-Custom option while the custom set
        // is empty. Existing edits are never overwritten.
        if (newValue?.Role != SharingRole.Custom ||
            oldValue?.Role == SharingRole.Custom ||
            _custom != SharingPermissions.None)
            return;
        // A null (not shared), None or SameAsWorkspace predecessor contributes nothing, so the seed
        // falls back to Browse alone.
        var inherited = oldValue?.Role is SharingRole role
            ? SharingRoles.PermissionsOf(role, SharingPermissions.None)
            : SharingPermissions.None;
        // For example, leaving the unshared entry gives None here, so Custom starts with Browse
        // only.
        _custom = inherited == SharingPermissions.None
            ? SharingPermissions.Browse
            : inherited;
        // Notifications are raised now because _custom changed. The attribute's notifications
        // follow once the selection is stored.
        RaisePermissionsChanged();
    }
}
