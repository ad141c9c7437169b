namespace Allalin.UI.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.UI.Localization;

/// <summary>
/// One Workspace in the sidebar: the logical space the user configured, and the
/// Connections inside it.
/// </summary>
/// <remarks>
/// <para>
/// A Workspace is the top-level sidebar node. It holds one or more Connections and is not
/// a connection itself, which is why it gets its own node type rather than reusing
/// <see cref="ConnectionNodeViewModel"/>.
/// </para>
/// <para>
/// The row's context menu acts through the <see cref="IWorkspaceNodeActions"/> given at
/// construction; without one its commands cannot execute.
/// </para>
/// </remarks>
public sealed partial class WorkspaceNodeViewModel : SidebarNodeViewModel
{
    /// <summary>
    /// Null means the Workspace cannot be edited or removed; CanAct reads this, and it never
    /// changes after construction.
    /// </summary>
    private readonly IWorkspaceNodeActions? _actions;

    /// <summary>
    /// Marks the one Workspace whose Connection Allalin is browsing, so the sidebar can show
    /// which Workspace is the open one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    public partial bool IsActive { get; internal set; }

    /// <summary>
    /// Initialises a Workspace node.
    /// </summary>
    /// <param name="id">The Workspace's stable identifier.</param>
    /// <param name="name">The Workspace's display name; must be non-blank and is never reassigned.</param>
    /// <param name="connections">The Connections inside this Workspace, in their nominal order.</param>
    /// <param name="isExpanded">Whether the Workspace starts expanded.</param>
    /// <param name="actions">The context-menu behaviour. Pass <c>null</c> for a Workspace that cannot be edited or removed; the context menu is then inert.</param>
    public WorkspaceNodeViewModel(
        Guid id,
        string name,
        IEnumerable<ConnectionNodeViewModel> connections,
        bool isExpanded = false,
        IWorkspaceNodeActions? actions = null)
    {
        // An empty Guid is refused because Id is what ToActiveWorkspace uses to mark the active
        // Workspace.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Workspace id must not be empty.", nameof(id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(connections);

        Id = id;
        Name = name;
        // The sequence is copied into a collection owned by this node, so later changes to the
        // caller's source do not reach the sidebar, and the sequence is enumerated only once.
        var memberList = new ObservableCollection<ConnectionNodeViewModel>();
        foreach (var c in connections)
        {
            memberList.Add(c);
        }

        Connections = memberList;
        IsExpanded = isExpanded;
        _actions = actions;
    }

    /// <summary>
    /// Gets whether the row's context menu can act, which is whether it was given a way to
    /// do so.
    /// </summary>
    public bool CanAct => _actions is not null;

    /// <summary>Gets the Workspace's stable identifier. Never reassigned.</summary>
    public Guid Id { get; }

    /// <summary>
    /// Gets the Workspace's display name. Set at construction and never reassigned.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the Connections inside this Workspace, in their nominal order.
    /// </summary>
    public ObservableCollection<ConnectionNodeViewModel> Connections { get; }

    /// <inheritdoc />
    /// <remarks>Names the marker when this Workspace is the one Allalin is browsing, so a screen reader says it.</remarks>
    public override string AccessibleName => AccessibleNames.Join(
        [
            Name,
            AccessibleNames.WorkspaceKind,
            IsActive ? AccessibleNames.ActiveMarker : null,
        ]);

    /// <summary>
    /// Builds the <see cref="ActiveWorkspace"/> that marks this Workspace's Connections, from
    /// this node's Workspace id, name and Connection ids.
    /// </summary>
    /// <returns>A marker for this node's id, name and Connections.</returns>
    public ActiveWorkspace ToActiveWorkspace() => ActiveWorkspace.For(
        this.Id,
        this.Name,
        this.Connections.Select(connection => connection.Id));

    public static string ActiveMarkerText => Localized.Of("Active");

    public static string ActiveMarkerHint => Localized.Of("Allalin is browsing this Workspace");

    /// <summary>
    /// Instance wrappers over the static text, so bindings resolved against this node can read them
    /// and the redraw that signals every property changing picks them up.
    /// </summary>
    public string ActiveText => ActiveMarkerText;

    public string ActiveHint => ActiveMarkerHint;

    public static string EditMenuText => Localized.Of("Edit workspace...");

    public static string RemoveMenuText => Localized.Of("Remove workspace...");

    /// <summary>
    /// Gets the wording of the menu entry that shares this one's Connections.
    /// </summary>
    /// <remarks>
    /// Kept as the same wording the windows use (<see cref="WorkspaceSharingText.MenuText"/>):
    /// the entry the user chooses and the window it opens are the same feature.
    /// </remarks>
    public static string ShareMenuText => WorkspaceSharingText.MenuText;

    /// <summary>Gets the share entry's wording, from the same source as <see cref="ShareMenuText"/>.</summary>
    public string ShareMenuLabel => ShareMenuText;

    /// <summary>
    /// Like ActiveText, these give the context menu instance properties to bind to, and they follow
    /// a language change through the same redraw.
    /// </summary>
    public string EditMenuLabel => EditMenuText;

    public string RemoveMenuLabel => RemoveMenuText;

    /// <summary>
    /// CanAct never changes after construction, so these commands are enabled or disabled for the
    /// node's whole life. The null-conditional only guards a direct call, which then finishes at
    /// once doing nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task EditAsync() => this._actions?.EditWorkspaceAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task ShareAsync() => this._actions?.ShareWorkspaceAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task RemoveAsync() => this._actions?.RemoveWorkspaceAsync(this) ?? Task.CompletedTask;
}
