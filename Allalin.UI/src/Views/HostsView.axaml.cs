using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Allalin.UI.ViewModels;
using System;
using System.ComponentModel;

namespace Allalin.UI.Views;

/// <summary>
/// The hosts tab: the groups pane, the connections pane as cards or a list,
/// and the details panel. This type decides how the panes share the room and
/// how many card columns the connections pane shows.
/// </summary>
public partial class HostsView : UserControl
{
    /// <summary>
    /// The narrowest the connections pane may be with the groups pane still
    /// beside it.
    /// </summary>
    internal const double ListMinimumWidth = 640;

    /// <summary>The width of the details panel in its read-only state.</summary>
    internal const double DetailsPanelWidth = 300;

    /// <summary>The width of the details panel while it hosts a form.</summary>
    internal const double FormPanelWidth = 340;

    /// <summary>
    /// The width a connection card wants to be, which the number of card
    /// columns is worked out from.
    /// </summary>
    internal const double CardColumnWidth = 300;

    internal const double NarrowPaneWidth = 640;

    /// <summary>The most card columns the grid can ever pick.</summary>
    internal const int MostCardColumns = 4;

    // The hosts grid's column the groups pane takes, as an index into its
    // ColumnDefinitions.
    private const int GroupsPaneColumn = 0;

    private readonly GridColumnTransition _groupsPaneTransition;
    private HostsViewModel? _watched;
    private bool? _groupsPaneShown;
    private bool _followingSelection;

    public HostsView()
    {
        InitializeComponent();
        ConnectionCards.ItemsPanel = new FuncTemplate<Panel?>(CreateCardItemsPanel);
        ConnectionCards.ItemTemplate = new FuncDataTemplate<ConnectionNodeViewModel>((_, _) => CreateHostCard());
        GroupPillsBar.ItemsPanel = new FuncTemplate<Panel?>(CreateHorizontalItemsPanel);
        GroupPillsBar.ItemTemplate = new FuncDataTemplate<WorkspaceNodeViewModel>((_, _) => CreateWorkspaceItem());
        DetailsTags.ItemsPanel = TagChipsPanel;
        DetailsTags.ItemTemplate = TagTemplate;

        foreach (var region in new Control[] { ConnectionCards, ConnectionRows, GroupTree })
        {
            // Registered with handledEventsToo so a double-tap or Enter still reaches here after
            // the list, tree or item has marked it handled itself.
            region.AddHandler(DoubleTappedEvent, OnConnectionDoubleTapped, RoutingStrategies.Bubble, handledEventsToo: true);
            region.AddHandler(KeyDownEvent, OnConnectionKeyDown, RoutingStrategies.Bubble, handledEventsToo: true);
        }

        _groupsPaneTransition = new GridColumnTransition(HostsPanes.ColumnDefinitions[GroupsPaneColumn]);
        // Finishing on detach brings the column to its target width, so a view taken off screen
        // mid-transition is not left half open.
        DetachedFromVisualTree += (_, _) => _groupsPaneTransition.Finish();

        GroupTree.SelectionChanged += OnGroupTreeSelectionChanged;

        // Both are watched: the connections scroller for a window resize, the
        // card panel once the columns it chose have changed what it measures to.
        ConnectionsScroller.SizeChanged += (_, _) => FitCardColumns();
        // With only the scroller watched, a change of columns that reshapes the cards would not be
        // measured again.
        ConnectionCards.SizeChanged += (_, _) => FitCardColumns();

        ConnectionsSideScroller.SizeChanged += (_, _) => FitListWidth();

        // Watched by the grid rather than the window it sits in, it being the
        // room the panes actually have.
        HostsPanes.SizeChanged += (_, _) => FitPanes();

        DetailsPanel.AddHandler(KeyDownEvent, OnDetailsPanelKeyDown, RoutingStrategies.Bubble);
        DetailsPanel.PropertyChanged += (_, args) =>
        {
            if (args.Property == IsVisibleProperty)
            {
                FitPanes();
            }
        };
    }

    /// <summary>
    /// Escape, with no modifiers, anywhere in the details panel discards the
    /// pending change of the form it shows, when the view model allows it.
    /// </summary>
    private void OnDetailsPanelKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape || args.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        // Only while a form is shown and the command can run; otherwise Escape stays unhandled and
        // bubbles on.
        if (_watched is { IsShowingAForm: true, DiscardChangeInPlaceCommand: { } discard } && discard.CanExecute(null))
        {
            discard.Execute(null);
            args.Handled = true;
        }
    }

    /// <summary>The groups pane's column transition.</summary>
    internal GridColumnTransition GroupsPaneTransition => _groupsPaneTransition;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Unsubscribed from the old view model first so it does not keep this view alive or drive
        // it after a change of context.
        if (_watched is not null)
        {
            _watched.PropertyChanged -= OnHostsPropertyChanged;
        }

        _watched = DataContext as HostsViewModel;

        if (_watched is not null)
        {
            _watched.PropertyChanged += OnHostsPropertyChanged;
        }

        FollowSelection();
        FitListWidth();
        // No focus move here: a new context is not a change the user made within the panel.
        FitDetailsPanel(false);
    }

    private void OnHostsPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            case nameof(HostsViewModel.SelectedConnection):
            case nameof(HostsViewModel.SelectedGroup):
                FollowSelection();
                break;
            case nameof(HostsViewModel.IsListLayout):
                FitListWidth();
                break;
            case nameof(HostsViewModel.OffersGroupNavigation):
            case nameof(HostsViewModel.HasGroups):
                // Animated, since these change while the view is in use; resizes and other refits
                // jump straight to the new layout.
                FitPanes(true);
                break;
            case nameof(HostsViewModel.IsShowingAForm):
                FitDetailsPanel(true);
                break;
        }
    }

    /// <summary>
    /// Sizes the details panel for a form or for the details, and refits the
    /// panes. When asked to and the keyboard focus was inside the panel, the
    /// focus moves to the button that leads back from the new state.
    /// </summary>
    private void FitDetailsPanel(bool moveFocus)
    {
        var showingAForm = _watched?.IsShowingAForm is true;
        // Read before the width changes and the panes refit, while the focused element is still
        // inside the panel.
        var focusWithin = DetailsPanel.IsKeyboardFocusWithin;

        DetailsPanel.Width = showingAForm ? FormPanelWidth : DetailsPanelWidth;
        FitPanes();

        if (moveFocus && focusWithin)
        {
            Control target = showingAForm ? BackToDetailsButton : DetailsEditButton;
            // Posted so the focus moves after the panel has switched to the new state and the
            // target button is in place.
            Dispatcher.UIThread.Post(() => target.Focus(NavigationMethod.Tab, KeyModifiers.None));
        }
    }

    /// <summary>
    /// Carries the view model's selection into the tree: the selected
    /// connection if there is one, and otherwise the selected group. The flag
    /// keeps the tree's own selection handler from echoing it back.
    /// </summary>
    private void FollowSelection()
    {
        _followingSelection = true;
        try
        {
            // A connection takes precedence; the group is used only when no connection is
            // selected, and both null clears the tree.
            GroupTree.SelectedItem = (object?)_watched?.SelectedConnection ?? _watched?.SelectedGroup;
        }
        finally
        {
            // Reset in finally so an exception from the tree's setter cannot leave the tree's
            // selection handler muted.
            _followingSelection = false;
        }
    }

    private void OnGroupTreeSelectionChanged(object? sender, SelectionChangedEventArgs args)
    {
        if (_followingSelection || _watched is null)
        {
            return;
        }

        // Any other kind of tree item leaves the view model's selection as it was.
        switch (GroupTree.SelectedItem)
        {
            case ConnectionNodeViewModel connection:
                _watched.SelectedConnection = connection;
                break;
            case WorkspaceNodeViewModel group:
                _watched.SelectedGroup = group;
                break;
        }
    }

    /// <summary>
    /// Makes the connections pane as many card columns wide as fit cards of
    /// <see cref="CardColumnWidth"/>, between one and
    /// <see cref="MostCardColumns"/>. No-op when the connections pane is the
    /// list rather than the cards.
    /// </summary>
    private void FitCardColumns()
    {
        if (ConnectionCards.ItemsPanelRoot is not CardGrid grid)
        {
            return;
        }

        var pane = ConnectionsScroller.Bounds.Width;

        // Example: a 950-wide scroller gives 950 / 300 = 3.16, truncated to 3 columns; anything
        // under 300 still gets 1 and anything from 1200 up stays at 4.
        var columns = Math.Clamp((int)(pane / CardColumnWidth), 1, MostCardColumns);
        // Assigned only on a change, so the grid is not invalidated on every size event, including
        // the ones its own layout raises.
        if (grid.Columns != columns)
        {
            grid.Columns = columns;
        }
    }

    /// <summary>
    /// Pins the connections surface to a width only while
    /// <see cref="HostsViewModel.IsListLayout"/> holds, and frees it otherwise.
    /// </summary>
    private void FitListWidth()
    {
        var listLayout = _watched?.IsListLayout is true;

        // The list scrolls sideways; the cards never do.
        ConnectionsSideScroller.HorizontalScrollBarVisibility = listLayout ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;

        // Floored at the list's minimum width, and otherwise as wide as the
        // scroller.
        ConnectionsSurface.Width = listLayout ? Math.Max(ConnectionsSideScroller.Bounds.Width, ListMinimumWidth) : double.NaN;
    }

    /// <summary>
    /// The width the groups pane takes up, its right margin included.
    /// </summary>
    private double GroupsPaneRoom => GroupsPane.Width + GroupsPane.Margin.Right;

    /// <summary>
    /// Decides how the hosts tab's panes share the room between them: the
    /// groups pane sits beside the connections while that leaves the
    /// connections pane at least <see cref="ListMinimumWidth"/> wide, with the
    /// details panel's share taken first; otherwise the groups are offered as
    /// a strip of pills above the connections. Both only while
    /// <see cref="HostsViewModel.OffersGroupNavigation"/> holds.
    /// </summary>
    private void FitPanes(bool animate = false)
    {
        var multiGroup = _watched?.OffersGroupNavigation is true;

        var row = HostsPanes.Bounds.Width;
        var detailsRoom = DetailsPanel.IsVisible ? DetailsPanel.Width + DetailsPanel.Margin.Left : 0;

        // Example: a 1400-wide row with the details panel at 300 plus its left margin, and the
        // groups pane's room, keeps the groups pane beside only while what is left is at least
        // 640.
        var beside = row - detailsRoom - GroupsPaneRoom >= ListMinimumWidth;
        GroupPillsBar.IsVisible = multiGroup && !beside;
        // With no groups the pane is not shown, yet the pills bar still follows the width test
        // alone.
        ShowGroupsPane(multiGroup && beside && (_watched?.HasGroups is true), animate);
    }

    private void ShowGroupsPane(bool shown, bool animate)
    {
        // The nullable flag starts as null, so the first call always applies a state, even when
        // that state is hidden.
        if (_groupsPaneShown == shown)
        {
            return;
        }
        _groupsPaneShown = shown;

        if (shown)
        {
            GroupsPaneHost.IsVisible = true;
        }
        GroupsPaneHost.Opacity = shown ? 1 : 0;

        // The host is hidden only once the column has collapsed, so the pane stays drawn while it
        // shrinks; showing sets it visible before the column grows.
        Action? onCollapsed = shown ? null : () => GroupsPaneHost.IsVisible = false;
        var extent = shown ? GroupsPaneRoom : 0;

        // A view that is not on screen gets the final width at once, since a transition there
        // would have nothing to show.
        if (animate && IsEffectivelyVisible)
        {
            _groupsPaneTransition.Start(extent, onCollapsed);
        }
        else
        {
            // Any running transition is stopped first so it cannot overwrite the width set on the
            // next line.
            _groupsPaneTransition.Stop();
            HostsPanes.ColumnDefinitions[GroupsPaneColumn].Width = new GridLength(extent);
            onCollapsed?.Invoke();
        }
    }

    private void OnConnectionDoubleTapped(object? sender, TappedEventArgs args)
    {
        if (ConnectionUnder(args.Source) is { } node && Open(node))
        {
            args.Handled = true;
        }
    }

    private void OnConnectionKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Enter || args.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        if (ConnectionUnder(args.Source) is { } node && Open(node))
        {
            args.Handled = true;
        }
    }

    private bool Open(ConnectionNodeViewModel node) =>
        DataContext is HostsViewModel hosts && hosts.OpenConnection(node);

    /// <summary>The connection an input event was raised over, if any.</summary>
    private static ConnectionNodeViewModel? ConnectionUnder(object? source)
    {
        for (Visual? visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            // A button or a menu entry decides for itself what a press means.
            if (visual is Button or MenuItem)
            {
                return null;
            }

            // An item is the one place the connection is answered for; below
            // the item there is only its card or its row.
            if (visual is ListBoxItem or TreeViewItem)
            {
                // Null when the item holds something other than a connection, such as a group in
                // the tree.
                return (visual as Control)?.DataContext as ConnectionNodeViewModel;
            }
        }

        return null;
    }
}
