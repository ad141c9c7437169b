using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The Workspaces screen: which workspaces exist, how many connections are in each,
/// and an action—<em>not</em> a status—to rename, delete, reorder or create one.
///
/// <para>
/// This page is about the other half of what a workspace <em>is</em>: its name, its place
/// in the order, whether it still has anything in it, and creating a new one.
/// </para>
///
/// <para>
/// One serialising flag, <see cref="IsBusy"/>, governs every change. While it is set,
/// no other change can start, so the order the list is re-read in always matches
/// the order the sidebar was just told about.
/// </para>
/// </summary>
public sealed partial class WorkspacesViewModel : ViewModelBase, IWorkspaceRowActions
{
    private readonly IWorkspaceManagement _management;
    private readonly WorkspacePrompts _prompts;
    private readonly ILogger<WorkspacesViewModel> _logger;

    // Which workspace is open, read again after the refresh a change makes: Delete is
    // hidden for the one the session holds, and that can change when the selection moves.
    private readonly Func<Guid?> _activeWorkspaceId;

    // The workspace a rename was asked for by Settings, to be begun once the refreshed
    // rows exist rather than started here while Workspaces is empty. Spent the first time
    // it is used: opening the screen by hand never renames anything on its own.
    private Guid? _renameOnLoad;

    public WorkspacesViewModel(
        IWorkspaceManagement management,
        WorkspacePrompts prompts,
        ILogger<WorkspacesViewModel> logger,
        Guid? renameOnLoad = null,
        Func<Guid?>? activeWorkspaceId = null)
    {
        ArgumentNullException.ThrowIfNull(management);
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(logger);

        _management = management;
        _prompts = prompts;
        _logger = logger;
        _renameOnLoad = renameOnLoad;
        _activeWorkspaceId = activeWorkspaceId ?? (() => null);
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>The heading.</summary>
    public static string Title => Localized.Of("Workspaces");

    /// <summary>
    /// What a workspace is, and that renaming or deleting one is safe at the remote end,
    /// in one sentence. This page says it where the deleting happens rather than trusting
    /// people to have read the help.
    /// </summary>
    public string ExplanationText => Explanation;

    public static string Explanation
        => Localized.Of("A workspace groups the connections you keep together. Renaming or deleting one changes nothing at the remote end.");

    /// <summary>The label above the name being typed for a new workspace.</summary>
    public static string NewWorkspaceLabel => Localized.Of("New workspace");

    /// <summary>Words shown in the empty name box. They are not text that was typed, so
    /// creating a workspace never sees them. Localized, because they are words on the
    /// screen like any other.</summary>
    public static string NewWorkspacePlaceholder => Localized.Of("Name this workspace");

    /// <summary>
    /// The text box's bind path. Named for what it holds so the markup and the
    /// view model agree, and so <see cref="CreateAsync"/> never has to be told
    /// which text would be saved.
    /// </summary>
    [ObservableProperty]
    public partial string NewWorkspaceName { get; set; } = string.Empty;

    /// <summary>The visible label of <see cref="NewWorkspaceName"/>.</summary>
    public string NewWorkspaceLabelText => NewWorkspaceLabel;

    /// <summary>The words shown in the box while it is empty.</summary>
    public string NewWorkspacePlaceholderText => NewWorkspacePlaceholder;

    /// <summary>The button label.</summary>
    public string CreateLabelText => CreateLabel;

    public static string CreateLabel => Localized.Of("Create");

    public ObservableCollection<WorkspaceRowViewModel> Workspaces { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoWorkspaces))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial bool IsBusy { get; private set; }

    public string LoadingNoticeText => LoadingNotice;

    public string EmptyNoticeText => EmptyNotice;

    public static string CloseLabel => Localized.Of("Close");

    public static string ListName => Localized.Of("Workspaces");

    public static string DismissLabel => Localized.Of("Dismiss");

    public static string RenameLabel => Localized.Of("Rename");

    public static string DeleteLabel => Localized.Of("Delete");

    public static string MoveUpLabel => Localized.Of("Up");

    public static string MoveDownLabel => Localized.Of("Down");

    public static string MoveUpHint
        => Localized.Of("Show this workspace one place higher in the list and the sidebar");

    public static string MoveDownHint
        => Localized.Of("Show this workspace one place lower in the list and the sidebar");

    public static string SaveNameLabel => Localized.Of("Save");

    public static string CancelRenameLabel => Localized.Of("Cancel");

    public string CloseLabelText => CloseLabel;

    public string ListNameText => ListName;

    public string DismissLabelText => DismissLabel;

    public bool HasWorkspaces => Workspaces.Count > 0;

    // True only when there is genuinely nothing to show and nothing is in the middle of
    // finding out. While reading, both this and HasWorkspaces are false and the page shows
    // neither the list nor the empty notice, so a workspace already on disk is never
    // announced as missing before its rows have arrived.
    public bool HasNoWorkspaces => !IsLoading && Workspaces.Count == 0;

    public static string LoadingNotice => Localized.Of("Reading the workspaces on this computer.");

    /// <summary>
    /// Shown when the list genuinely holds nothing: nothing stops a person deleting every
    /// workspace they have.
    /// </summary>
    public static string EmptyNotice
        => Localized.Of("There are no workspaces yet. Create one here, or add a connection and Allalin will make one for you.");

    public static string LoadFailureText
        => Localized.Of("Allalin could not read its local database, so the workspace list is unavailable.");

    public static string ExistingWorkspacesLabel => Localized.Of("Existing workspaces");

    public string ExistingWorkspacesText => ExistingWorkspacesLabel;

    public static string OrderHint => Localized.Of("The order here is the order in the sidebar");

    public string OrderHintText => OrderHint;

    /// <summary>
    /// The key that commits a workspace name, shown beside the text box that handles it. The
    /// hint below names what that key does; this names the key, so the two are not asked to
    /// agree on their own.
    /// </summary>
    public static string EnterKeyLabel => Localized.Of("Enter");

    public string EnterKeyText => EnterKeyLabel;

    public static string CreateOnEnterHint => Localized.Of("Press Enter to create the workspace");

    public string CreateOnEnterHintText => CreateOnEnterHint;

    [ObservableProperty]
    public partial string? FailureMessage { get; private set; }

    public static string ActionFailureText
        => Localized.Of("Allalin could not change that workspace. The details are in the log.");

    /// <summary>
    /// Whether any action has changed a workspace.
    /// </summary>
    [ObservableProperty]
    public partial bool HasChanges { get; private set; }

    /// <summary>Reads the workspace list and rebuilds the rows.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        // The outer finally runs even when loading is cancelled or fails, so IsLoading always
        // returns to false and the empty notice and summary are re-evaluated.
        try {
        try
        {
            var summaries = await _management.ListAsync(cancellationToken);

            // Read once, before the rows are built.
            var activeId = _activeWorkspaceId();

            // Rows are cleared only after the list has been read, so a failed read leaves the
            // previous rows in place.
            Workspaces.Clear();
            foreach (var summary in summaries)
            {
                Workspaces.Add(new WorkspaceRowViewModel(
                    summary.Id,
                    summary.Name,
                    summary.ConnectionCount,
                    this,
                    isActive: activeId.HasValue && summary.Id == activeId.Value));
            }

            // Placing runs after every row exists, because each row's arrows depend on the final
            // count; with three rows the first gets index 0 of 3 and cannot move up.
            PlaceRows();

            // Begun only after the refresh, so there is a Workspaces row to find.
            if (_renameOnLoad is { } spentId) {
                // Cleared before the row is looked up, so a workspace deleted since the request is
                // not retried on later loads.
                _renameOnLoad = null;
                var target = Workspaces.FirstOrDefault(row => row.Id == spentId);
                if (target is not null) {
                    // Any row already open is closed first, so at most one rename field is open.
                    foreach (var row in Workspaces) {
                        row.StopRenaming();
                    }
                    target.StartRenaming();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The host asked us to stop; there is nothing to fail about.
        }
        catch (Exception ex)
        {
            // The message says the list is unavailable, and only that. The
            // exception goes to the log, where it belongs.
            _logger.LogError(ex, "The Workspaces screen could not read the workspace list");
            FailureMessage = LoadFailureText;
        }
        } finally {
            IsLoading = false;
            OnPropertyChanged(nameof(HasNoWorkspaces));
            OnPropertyChanged(nameof(HasWorkspaces));
            OnPropertyChanged(nameof(SummaryText));
        }
    }

    /// <summary>Begins renaming a row. Touches nothing else.</summary>
    /// <remarks>
    /// A no-op while <see cref="IsBusy"/> or when the workspace is gone.
    /// </remarks>
    public void BeginRename(WorkspaceRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // A rename cannot start during another change, nor on a row a refresh has removed.
        if (IsBusy || !Contains(row))
        {
            return;
        }

        FailureMessage = null;

        // One name at a time: a second field open beside the first is decoration.
        foreach (var other in Workspaces)
        {
            other.StopRenaming();
        }

        row.StartRenaming();
    }

    public Task RenameAsync(WorkspaceRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);

        return ActOnAsync(row, async () =>
        {
            // The row stays in rename mode with its complaint when the service refuses, so the
            // typed name is not lost.
            var result = await _management.RenameAsync(row.Id, row.DraftName);

            if (!result.Succeeded)
            {
                row.Complain(result.Message!);
                return false;
            }

            row.StopRenaming();
            return true;
        });
    }

    /// <remarks>
    /// Dismissing the confirmation changes nothing. Once confirmed the service owns the
    /// rest, and its verdict becomes <see cref="FailureMessage"/> only if it refuses.
    /// </remarks>
    public Task DeleteAsync(WorkspaceRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);

        return ActOnAsync(row, async () =>
        {
            // Dismissing returns false, so nothing is re-read and the sidebar is not told anything
            // changed.
            if (!await _prompts.ConfirmDeleteAsync(row.Name, row.ConnectionCount))
            {
                return false;
            }

            var result = await _management.DeleteAsync(row.Id);

            if (!result.Succeeded)
            {
                FailureMessage = result.Message!;
                return false;
            }

            return true;
        });
    }

    /// <summary>
    /// Moves a row one place. <paramref name="offset"/> is -1 (up) or +1 (down).
    ///
    /// <para>
    /// Reordering builds the order to store from the list as it <em>stands now</em>
    /// and names every workspace. The <see cref="IsBusy"/> guard means this snapshot is
    /// never taken while another change is running.
    /// </para>
    /// </summary>
    /// <param name="row">The workspace to move.</param>
    /// <param name="offset">Which direction: -1 to move up, +1 to move down.</param>
    public Task MoveAsync(WorkspaceRowViewModel row, int offset)
    {
        ArgumentNullException.ThrowIfNull(row);

        return ActOnAsync(row, async () =>
        {
            // The index is read inside the busy guard, after any earlier change has re-read the
            // list.
            var index = Workspaces.IndexOf(row);
            var destination = index + offset;

            // Out-of-range moves are refused here: moving the first row up gives destination -1,
            // moving the last down gives Count.
            if (index < 0 || destination < 0 || destination >= Workspaces.Count || destination == index)
            {
                return false;
            }

            // Every workspace is named in the new order, not just the moved pair. With A,B,C and B
            // moved up, index 1 becomes destination 0 and the order sent is B,A,C.
            var order = Workspaces.Select(workspace => workspace.Id).ToList();
            order.RemoveAt(index);
            order.Insert(destination, row.Id);

            var result = await _management.ReorderAsync(order);

            if (!result.Succeeded)
            {
                FailureMessage = result.Message!;
                return false;
            }

            return true;
        });
    }

    [RelayCommand]
    private Task CreateAsync(CancellationToken cancellationToken)
    {
        return ActAsync(async () =>
        {
            // The cancellation token reaches only the service call; the re-read afterwards runs
            // without it.
            var result = await _management.CreateAsync(NewWorkspaceName, cancellationToken);

            if (!result.Succeeded)
            {
                FailureMessage = result.Message!;
                return false;
            }

            // Cleared before the rows are rebuilt, so the box is empty on the next
            // visit whether the refresh succeeds or not.
            NewWorkspaceName = string.Empty;
            return true;
        });
    }

    [RelayCommand]
    private void DismissFailure()
    {
        FailureMessage = null;
    }

    /// <summary>The title and the count, for a screen reader that wants them in one breath.</summary>
    public string SummaryText =>
        $"{DescribeWorkspaceCount(Workspaces.Count)} · {DescribeTotalConnections(Workspaces.Sum(row => row.ConnectionCount))}";

    /// <summary>
    /// How many workspaces the title should say there are.
    /// </summary>
    public static string DescribeWorkspaceCount(int workspaceCount)
        => workspaceCount == 1
            ? Localized.Of("1 workspace")
            : Localized.Format("{0} workspaces", workspaceCount);

    /// <summary>
    /// The grand total of connections across every workspace.
    /// </summary>
    public static string DescribeTotalConnections(int connectionCount) => connectionCount switch
    {
        0 => WorkspaceRowViewModel.NoConnectionsText,
        1 => Localized.Of("1 connection in all"),
        _ => Localized.Format("{0} connections in all", connectionCount),
    };

    /// <summary>
    /// Runs an action against a specific row, or quietly not at all if that row is no
    /// longer here.
    /// </summary>
    /// <remarks>
    /// A row's automation peer can outlive it: assistive technology may still be
    /// invoking a button on a workspace that a refresh has since removed. Doing
    /// nothing is right there.
    /// </remarks>
    private Task ActOnAsync(WorkspaceRowViewModel row, Func<Task<bool>> act)
    {
        // Checked once, before the action starts; the row may still be removed by the refresh the
        // action triggers.
        return Contains(row) ? ActAsync(act) : Task.CompletedTask;
    }

    private bool Contains(WorkspaceRowViewModel row) => Workspaces.Contains(row);

    /// <summary>
    /// Runs a change and, only when it actually changed something, re-reads the list.
    ///
    /// <para>
    /// Re-reading is the single thing every successful action ends with, so the list can
    /// never drift from what was stored; an action that changed nothing leaves the list
    /// untouched.
    /// </para>
    /// </summary>
    /// <param name="act">Performs the change and reports whether it succeeded.</param>
    private async Task ActAsync(Func<Task<bool>> act)
    {
        // A second change started while one runs is dropped, not queued; this is what keeps the
        // snapshot in MoveAsync and the re-read order consistent.
        if (IsBusy)
        {
            return;
        }

        // Cleared before the action, so a stale message never sits beside a new attempt; the
        // action itself may set a fresh one.
        FailureMessage = null;
        IsBusy = true;

        try
        {
            // The action returns false both for a refusal and for a change the person dismissed,
            // so only a stored change leads to a re-read.
            var changed = await act();

            if (changed)
            {
                // Set before the refresh so the fact survives it even if the refresh
                // were to fail: the change has happened whether or not the re-read did.
                HasChanges = true;
                // LoadAsync catches its own failures and sets FailureMessage, so a failed re-read
                // does not reach the catch below.
                await LoadAsync();

                // After the refresh, so every subscriber hears of the list as it now stands.
                _prompts.NotifyWorkspacesChanged();
            }
        }
        catch (OperationCanceledException)
        {
            // The host stopped waiting; there is nothing to fail about.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Changing a workspace failed");
            FailureMessage = ActionFailureText;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Gives every row its place, and so its arrow availability.</summary>
    private void PlaceRows()
    {
        for (var index = 0; index < Workspaces.Count; index++)
        {
            Workspaces[index].PlaceAt(index, Workspaces.Count);
        }
    }

    /// <summary>Brings the rows the page builds itself into the current language.</summary>
    /// <remarks>
    /// The base redraw covers only this view's own text. The rows carry theirs from
    /// construction, so each is asked to refresh its own.
    /// </remarks>
    protected override void RedrawForLanguage()
    {
        // The base redraw runs first, then each row refreshes, since rows built earlier keep the
        // text of the language they were made in.
        base.RedrawForLanguage();

        foreach (var workspace in Workspaces)
        {
            workspace.RefreshLocalizedText();
        }
    }
}
