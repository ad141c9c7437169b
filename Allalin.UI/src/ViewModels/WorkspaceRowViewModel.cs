using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
///     One row of the Workspace registry, as the company sees it: the Workspace's name, how many Connections it holds,
///     and the four moves available to it (rename, move up, move down, delete).
///     <para>
///         A row is a <i>presentation</i> of a Workspace — the Workspace itself is the <c>Workspace</c> entity and the
///         registry is <c>IWorkspaceStore</c>. Which row is the <i>active</i> one is the window's business, because at
///         this stage the window still knows only its own Workspace; the row accepts that the caller may not know,
///         rather than asserting a certainty it does not have.
///     </para>
///     <para>
///         Every action this CRUD presenter asks for is routed through <see cref="IWorkspaceRowActions" />: the row
///         holds no store and no messaging reference — its window owns them. A row without its actions is one the
///         registry has not placed yet; it still reads well, but none of its moves will work until it is, so the
///         surface that owns the rows marks each one actionable once the registry has accepted it.
///     </para>
/// </summary>
public sealed partial class WorkspaceRowViewModel : ViewModelBase
{
    private readonly IWorkspaceRowActions? _actions;

    public WorkspaceRowViewModel(Guid id, string name, int connectionCount, IWorkspaceRowActions? actions = null,
        bool isActive = false)
    {
        // An empty id could not be told apart from an id that was never set, so it is refused
        // here, before any move or delete could act on it.
        if (id == Guid.Empty)
            throw new ArgumentException("Workspace id must not be empty.", nameof(id));
        // A blank name is refused because the accessible action names and DraftNameLabel are all
        // built from Name.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // A count of zero is allowed and is shown as "No connections"; only negative counts are
        // refused.
        if (connectionCount < 0)
            throw new ArgumentOutOfRangeException(nameof(connectionCount), connectionCount,
                "A Workspace cannot hold fewer than no Connections.");

        // A null _actions is allowed: the row can still show its data, and every command's
        // CanExecute goes through CanAct and stays false.
        _actions = actions;
        Id = id;
        Name = name;
        ConnectionCount = connectionCount;
        IsActive = isActive;
        // Computed once, since ConnectionCount never changes after construction; a new count needs
        // a new row.
        ConnectionCountText = DescribeCount(connectionCount);
        // The draft edit begins as the name: the row is asking, in place, what the Workspace should be called.
        DraftName = name;
    }

    /// <summary>The Workspace this row presents — what its rename, moves and deletion act on.</summary>
    public Guid Id { get; }

    /// <summary>The Workspace's name, as the row states it.</summary>
    public string Name { get; }

    /// <summary>How many Connections the Workspace holds, as a number.</summary>
    public int ConnectionCount { get; }

    /// <summary>
    ///     How many Connections the Workspace holds, as a line of text: the count, then the word "connection" — plural
    ///     when there is more than one. A count of one is the singular, so the row does not read "1
    ///     connections"; a count of none reads as no connections.
    /// </summary>
    public string ConnectionCountText { get; }

    /// <summary>
    ///     Whether this Workspace is the one the company is working in just now. Read-only: the row presents the truth
    ///     handed it, and the window decides what that truth is.
    /// </summary>
    public bool IsActive { get; }

    /// <summary>The word shown on the row that is the active Workspace.</summary>
    public string ActiveText => Localized.Of("Active");

    /// <summary>
    ///     Whether the row performs its actions — whether the surface that owns it has given it its
    ///     <see cref="IWorkspaceRowActions" />. A row without them still reads (its name and count are facts of the
    ///     registry); it just cannot rename, move or delete until the registry has accepted it.
    /// </summary>
    public bool CanAct => _actions is not null;

    /// <summary>The row's rename command, named after the Workspace it renames — the accessible name of its Rename action.</summary>
    public string RenameActionName => AccessibleNames.Action(AccessibleNames.RenameVerb, Name);

    /// <summary>The row's delete command, named after the Workspace it deletes — the accessible name of its Delete action.</summary>
    public string DeleteActionName => AccessibleNames.Action(AccessibleNames.DeleteVerb, Name);

    /// <summary>The row's move-up command, named after the Workspace it moves.</summary>
    public string MoveUpActionName => AccessibleNames.Action(AccessibleNames.MoveUpVerb, Name);

    /// <summary>The row's move-down command, named after the Workspace it moves.</summary>
    public string MoveDownActionName => AccessibleNames.Action(AccessibleNames.MoveDownVerb, Name);

    /// <summary>
    ///     Whether the row is the first in the registry. Kept in step with the list's order by the surface that owns it
    ///     (<see cref="WorkspacesViewModel" />).
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MoveUpCommand))]
    [NotifyPropertyChangedFor(nameof(CanMoveUp))]
    public partial bool IsFirst { get; private set; }

    /// <summary>
    ///     Whether the row is the last in the registry. Kept in step with the list's order by the surface that owns it
    ///     (<see cref="WorkspacesViewModel" />).
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MoveDownCommand))]
    [NotifyPropertyChangedFor(nameof(CanMoveDown))]
    public partial bool IsLast { get; private set; }

    /// <summary>
    ///     Whether the row can move up — that is, whether it can act at all and is not already first. The move-up
    ///     command's <c>CanExecute</c> reads exactly this, so a non-actionable row's move-up is disabled rather than
    ///     merely a row the registry refuses to move.
    /// </summary>
    public bool CanMoveUp => CanAct && !IsFirst;

    /// <summary>
    ///     Whether the row can move down — that is, whether it can act at all and is not already last. The move-down
    ///     command's <c>CanExecute</c> reads exactly this, so a non-actionable row's move-down is disabled rather than
    ///     merely a row the registry refuses to move.
    /// </summary>
    public bool CanMoveDown => CanAct && !IsLast;

    /// <summary>The accessible name of the Workspace's name in its rename edit — "New name for" and the Workspace's name.</summary>
    public string DraftNameLabel => AccessibleNames.NewNameFor + Name;

    /// <summary>
    /// The move and rename labels come from WorkspacesViewModel, so every row shows the same
    /// wording as the window.
    /// </summary>
    public string MoveUpText => WorkspacesViewModel.MoveUpLabel;

    public string MoveUpHintText => WorkspacesViewModel.MoveUpHint;

    public string MoveDownText => WorkspacesViewModel.MoveDownLabel;

    public string MoveDownHintText => WorkspacesViewModel.MoveDownHint;

    public string RenameText => WorkspacesViewModel.RenameLabel;

    public string DeleteText => WorkspacesViewModel.DeleteLabel;

    /// <summary>The save-rename command's label, as the Workspaces window shows it.</summary>
    public string SaveNameText => WorkspacesViewModel.SaveNameLabel;

    /// <summary>The cancel-rename command's label, as the Workspaces window shows it.</summary>
    public string CancelRenameText => WorkspacesViewModel.CancelRenameLabel;

    /// <summary>
    /// Static because the text does not depend on any row; DescribeCount uses it for a count of
    /// zero.
    /// </summary>
    public static string NoConnectionsText => Localized.Of("No connections");

    /// <summary>Whether the row shows its name as text just now, rather than being renamed. Kept in step with <see cref="IsRenaming" />.</summary>
    public bool IsShowingItsName => !IsRenaming;

    /// <summary>
    ///     Whether the row is being renamed just now — beginning a rename turns the name into an editable field holding
    ///     the current name, committing or cancelling turns it back into the name as text.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BeginRenameCommand))]
    [NotifyCanExecuteChangedFor(nameof(CommitRenameCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelRenameCommand))]
    [NotifyPropertyChangedFor(nameof(IsShowingItsName))]
    public partial bool IsRenaming { get; private set; }

    /// <summary>The new name the Workspace is being given just now — the text of its name field.</summary>
    [ObservableProperty]
    public partial string DraftName { get; set; }

    /// <summary>
    ///     Whether something the company did not get right is recorded against this row. Kept in step with
    ///     <see cref="ErrorMessage" />.
    /// </summary>
    public bool HasError => ErrorMessage is not null;

    /// <summary>The words recording what went wrong against this row, <c>null</c> when nothing has.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorMessage { get; private set; }

    /// <summary>The row can begin a rename when it can act and is not renaming already.</summary>
    public bool CanBeginRename => CanAct && !IsRenaming;

    /// <summary>The row can commit or cancel when it can act and is renaming.</summary>
    public bool CanFinishRename => CanAct && IsRenaming;

    /// <summary>The row's phrase for the given number of Connections, as <see cref="ConnectionCountText" /> shows it.</summary>
    public static string DescribeCount(int connectionCount) => connectionCount switch
    {
        0 => NoConnectionsText,
        1 => "1 connection",
        _ => $"{connectionCount} connections"
    };

    /// <summary>
    ///     Begins the in-place rename this row shows: the name becomes an editable field holding the current name, and
    ///     any error left over from an earlier attempt is cleared.
    /// </summary>
    internal void StartRenaming()
    {
        // Reset the draft from Name on every start, so a draft left from an earlier rename never
        // carries over into a new one; Name is read-only, so this is always the name the row was
        // built with.
        DraftName = Name;
        ErrorMessage = null;
        IsRenaming = true;
    }

    /// <summary>
    ///     Stops the rename the row is doing: the name goes back to being text, the draft is reset to the name, and
    ///     whatever error the attempt recorded is cleared too.
    /// </summary>
    internal void StopRenaming()
    {
        // Leaving rename mode comes first so the rename commands' CanExecute turns off before the
        // draft is reset; reverting DraftName means the next rename starts from the stored name,
        // not the abandoned edit.
        IsRenaming = false;
        DraftName = Name;
        ErrorMessage = null;
    }

    /// <summary>Records what went wrong against this row.</summary>
    internal void Complain(string message) => ErrorMessage = message;

    /// <summary>
    ///     Places the row in the registry: whether it is the first or the last of <paramref name="count" /> rows, so
    ///     each row's moves are disabled exactly when there is nowhere for the row to go.
    /// </summary>
    internal void PlaceAt(int index, int count)
    {
        // For a single row (index 0, count 1) both flags are true, so both moves are disabled; for
        // index 2 of 5 both are false and both moves are enabled.
        IsFirst = index == 0;
        // An index outside 0..count-1 leaves the row neither first nor last, so the caller must
        // pass the row's real position in the list it owns.
        IsLast = index == count - 1;
    }

    /// <summary>
    /// Beginning a rename goes through the actions rather than calling StartRenaming directly, so
    /// the owning surface decides which row is being renamed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanBeginRename))]
    private void BeginRename() => _actions?.BeginRename(this);

    /// <summary>
    /// When the row has no actions this completes at once and does nothing, so the command can
    /// still be awaited; CanFinishRename already disables it in that case, so this is only a guard.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFinishRename))]
    private Task CommitRename() => _actions?.RenameAsync(this) ?? Task.CompletedTask;

    /// <summary>
    /// Cancel never reaches the actions: it only resets local state, yet it is still disabled on a
    /// row that cannot act, because IsRenaming can only become true through StartRenaming.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFinishRename))]
    private void CancelRename() => StopRenaming();

    /// <summary>
    /// Move-up asks the actions for a step of -1 and move-down for +1; the row never checks the
    /// bounds itself and relies on CanMoveUp and CanMoveDown, which PlaceAt keeps current.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveUp))]
    private Task MoveUp() => _actions?.MoveAsync(this, -1) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanMoveDown))]
    private Task MoveDown() => _actions?.MoveAsync(this, 1) ?? Task.CompletedTask;

    /// <summary>
    /// Delete is gated only on CanAct; whether the workspace can really be removed is left to the
    /// actions.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task Delete() => _actions?.DeleteAsync(this) ?? Task.CompletedTask;
}
