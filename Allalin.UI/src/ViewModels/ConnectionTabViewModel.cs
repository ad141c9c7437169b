using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// A tab folder: one open connection (<see cref="ActiveConnection"/>) and its two owned
/// panes. The folder owns whole-panes close (closing the folder disposes both panes) and the
/// split state. The folder's title carries the saved connection's bookmark name.
/// </summary>
public partial class ConnectionTabViewModel : ShellTabViewModel
{
    /// <summary>
    /// Guards Dispose so the language unsubscription and the pane disposal each happen at most
    /// once.
    /// </summary>
    private bool _disposed;

    /// <param name="connection">Bar connection the folder's panes show.</param>
    /// <param name="primary">The folder's browser pane.</param>
    /// <param name="secondary">The folder's second pane.</param>
    /// <param name="select">Called with this tab when it is activated.</param>
    /// <param name="close">Called with this tab when close is invoked.</param>
    /// <param name="move">Optional callback used when this tab is moved to a new position.</param>
    public ConnectionTabViewModel(
        ActiveConnection connection,
        ContentViewModel primary,
        ContentViewModel secondary,
        Action<ShellTabViewModel> select,
        Action<ShellTabViewModel> close,
        Action<ShellTabViewModel, int>? move = null) : base(select, close, move)
    {
        // Checked before base state is used, because the title, label and accessible name all read
        // Connection.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(secondary);
        Connection = connection;
        Primary = primary;
        Secondary = secondary;
        // A folder's panes have fixed connections: suppress every pane's follow rebinding so
        // anything connecting one pane cannot drag the other along with it.
        Primary.FollowsActiveConnection = false;
        // Both panes are set explicitly because a pane passed in may have been following the
        // active connection before.
        Secondary.FollowsActiveConnection = false;
        // The primary pane starts as the active pane.
        Primary.IsActivePane = true;
        // Exactly one pane starts active; Secondary is cleared explicitly in case it arrives
        // already marked active.
        Secondary.IsActivePane = false;
        // Subscribed last, after all state is set, so a redraw triggered by a language change
        // never sees a half-built tab.
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>Matches <see cref="Connection"/>'s identity for the active-connection bar.</summary>
    public Guid ConnectionId => Connection.ConnectionId;

    /// <summary>Bar connection this folder's panes show.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    [NotifyPropertyChangedFor(nameof(Label))]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    [NotifyPropertyChangedFor(nameof(CloseName))]
    private ActiveConnection connection;

    /// <summary>This folder's browser pane.</summary>
    public ContentViewModel Primary { get; }

    /// <summary>The folder's second pane.</summary>
    public ContentViewModel Secondary { get; }

    /// <summary>The folder's split state.</summary>
    public bool IsSplit { get; set; }

    /// <summary>
    /// Tab title: the saved connection's bookmark line — name, or address when no name
    /// is set — used by the strip, its accessible name, and the close state notification.
    /// </summary>
    public override string Title => Connection.DisplayName;

    /// <summary>True when pane is one of this folder's two panes.</summary>
    public bool Contains(ContentViewModel pane) =>
        ReferenceEquals(pane, Primary) || ReferenceEquals(pane, Secondary);

    /// <summary>
    /// Stops language notifications and disposes both owned panes. Runs when this folder
    /// closes (whole-panes close, app shutdown); a second call is a no-op against the
    /// disposed panes.
    /// </summary>
    public override void Dispose()
    {
        // Set before disposing, so a re-entrant call during pane disposal returns immediately.
        if (_disposed)
            return;
        _disposed = true;
        // Unsubscribed before the panes are disposed, so a language change cannot redraw a tab
        // whose panes are already gone.
        StopRedrawingWhenTheLanguageChanges();
        Primary.Dispose();
        Secondary.Dispose();
    }
}
