using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The command-center modal that sends a snippet into a terminal.
/// It is an action dialog, not a navigation page: it opens over whatever is on screen and
/// returns the app to where it was.
/// </summary>
/// <remarks>
/// <para>
/// The modal never opens or names an SSH target of its own. Every destination it offers is one the caller
/// resolved at the moment the modal opened, so a snippet can never be sent to a connection the operator
/// cannot already see, and the new-terminal row opens only a saved SSH connection.
/// </para>
/// <para>
/// A session that has closed has no pane to send to, so its row is disabled rather than hidden:
/// the operator can see that the tab is gone instead of wondering where it went.
/// </para>
/// </remarks>
public sealed partial class RunSnippetViewModel : ViewModelBase
{
    private readonly SnippetRunner _runner;
    private readonly ActivityLog? _activity;
    private readonly ILogger _logger;
    private readonly Action<TerminalTabViewModel, SnippetActionOutcome, bool> _delivered;
    private readonly IReadOnlyList<SnippetTarget> _sessions;
    private readonly HashSet<TerminalTabViewModel> _broadcastTo = [];
    private readonly CancellationTokenSource _closing = new();
    private SnippetTarget? _chosen;

    /// <summary>The terminals the operator can send to, in display order.</summary>
    public ObservableCollection<SnippetDestination> Destinations { get; } = [];

    /// <summary>The saved SSH connections that can be opened in a new terminal tab.</summary>
    public ObservableCollection<SnippetTarget> NewTerminals { get; } = [];

    public RunSnippetViewModel(
        Snippet snippet,
        SnippetRunner runner,
        IReadOnlyList<SnippetTarget> targets,
        Action<TerminalTabViewModel, SnippetActionOutcome, bool> delivered,
        ILogger logger,
        ActivityLog? activity = null)
    {
        ArgumentNullException.ThrowIfNull(snippet);
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(delivered);
        ArgumentNullException.ThrowIfNull(logger);
        Snippet = snippet;
        _runner = runner;
        _delivered = delivered;
        _logger = logger;
        _activity = activity;
        // Only targets that already have a tab count as sessions, so every later target.Tab! on
        // _sessions relies on this filter.
        _sessions = targets.Where(target => target.Tab is not null).ToList();
        foreach (SnippetTarget target in targets.Where(target => target.OpensANewTerminal))
        {
            NewTerminals.Add(target);
        }
        SelectedNewTerminal = NewTerminals.FirstOrDefault();
        FocusTarget = true;
        RecordActivity = activity is not null;
        // Executing is the default; paste-only is the one-click alternative for a command that wants
        // to be looked at before it commits.
        ExecuteMode = true;
        // Must follow the NewTerminals fill, because Preselect falls back to the first
        // new-terminal target when no live session exists.
        _chosen = Preselect();
        // Fixed at construction; choosing another destination later does not switch the modal out
        // of or into quick mode.
        IsQuick = _chosen?.Tab?.IsLive == true;
        Rebuild();
    }

    /// <summary>Raised when the run succeeded and the view should close. A failed run keeps the modal open.</summary>
    public event EventHandler? Completed;

    public Snippet Snippet { get; }

    public static string DialogTitle => Localized.Of("Run snippet in terminal");

    public static string DialogSubtitle =>
        Localized.Of("Send it to an open SSH session, or open a new SSH terminal tab.");

    public static string QuickText => Localized.Of("Quick run");

    public static string DestinationHeading => Localized.Of("Destination terminal");

    public static string DestinationHint => Localized.Of("Choose where it runs");

    public static string NewTerminalText => Localized.Of("Launch in a new SSH terminal tab");

    public static string NewTerminalHint =>
        Localized.Of("Opens a new tab on the chosen SSH connection, then sends the snippet");

    public static string SafeguardsHeading => Localized.Of("Execution safeguards and behavior");

    public static string FocusText => Localized.Of("Switch to the target terminal after sending");

    public static string RecordText =>
        Localized.Of("Record the run in the activity log (name and terminal only, never the command)");

    public static string MethodHeading => Localized.Of("How the command is sent");

    public static string MethodHint => Localized.Of("Run it at once with Enter, or leave it at the prompt to review");

    public static string ExecuteText => Localized.Of("Execute (Enter)");

    public static string PasteOnlyText => Localized.Of("Paste only");

    public static string PasteBufferText => Localized.Of("Paste buffer only");

    public static string CancelText => Localized.Of("Cancel");

    public static string CopyText => Localized.Of("Copy");

    public static string CopyHint => Localized.Of("Copy the command to the clipboard");

    public static string NoDestinationText => Localized.Of(
        "No terminal is open and there is no SSH connection to open one on. Add an SSH connection first.");

    public static string KeyboardHint => Localized.Of("Esc to dismiss · Enter to run");

    /// <summary>The snippet's name, shown as the modal's title.</summary>
    public string Name => Snippet.Name;

    /// <summary>Why the command is worth doing, or empty when the snippet has no description.</summary>
    public string Description => Snippet.Description;

    public bool HasDescription => !string.IsNullOrEmpty(Snippet.Description);

    /// <summary>The stored command, shown in full and read-only before the operator chooses its destination.</summary>
    public string Command => Snippet.Command;

    /// <summary>Whether the snippet opted this command into asking before it runs.</summary>
    public bool RequiresConfirmation => Snippet.RequiresConfirmation;

    /// <summary>
    /// How the command attracts its extra care: asking first because it was marked to, and calling
    /// itself something stronger when it is destructive by its own nature.
    /// </summary>
    public string ConfirmationText => SnippetSafety.LooksDestructive(Snippet.Command)
        ? Localized.Of("Destructive")
        : Localized.Of("Asks first");

    public bool CanCopy => _runner.CanCopy;

    /// <summary>
    /// Whether a session is already open to send to, in which case the modal leads with the fast
    /// path instead of making the operator pick a destination first.
    /// </summary>
    public bool IsQuick { get; }

    public bool HasNewTerminals => NewTerminals.Count > 0;

    /// <summary>Whether there is nowhere at all to send the command.</summary>
    public bool HasNoDestination => _sessions.Count == 0 && NewTerminals.Count == 0;

    /// <summary>Whether sending the command will open a new terminal tab rather than use one already open.</summary>
    public bool IsNewTerminalChosen => _chosen is { OpensANewTerminal: true } && !IsBroadcast;

    /// <summary>The source picker is useful only for the one-target command-center mode.</summary>
    public bool ShowsNewTerminalRow => HasNewTerminals && !IsBroadcast;

    /// <summary>The open remote terminal sessions that Broadcast mode can choose from.</summary>
    public int LiveSessionCount => _sessions.Count(target => target.Tab is { IsLive: true, IsRemote: true });

    public bool CanBroadcast => LiveSessionCount >= 2;

    public string BroadcastText => Localized.Format(
        "Broadcast to all active ({0})",
        LiveSessionCount.ToString(CultureInfo.CurrentCulture));

    /// <summary>
    /// Sends the command to every selected open terminal session. There is intentionally no implicit
    /// "new terminal" target in this mode, so no surprise tab is opened.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNewTerminalChosen), nameof(ShowsNewTerminalRow), nameof(RunText))]
    [NotifyCanExecuteChangedFor(nameof(RunCommand), nameof(PasteBufferCommand))]
    private bool isBroadcast;

    /// <summary>The shared default SSH connection for every new-terminal row in this dialog.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RunText))]
    private SnippetTarget? selectedNewTerminal;

    /// <summary>Whether the destination should take the focus once the command has been sent.</summary>
    [ObservableProperty]
    private bool focusTarget;

    /// <summary>Whether the run is worth an entry in the activity log. It is, by default, when there is a log.</summary>
    [ObservableProperty]
    private bool recordActivity;

    /// <summary>Whether it reports on the activity log at all; a dialog with no activity log cannot.</summary>
    public bool CanRecordActivity => _activity is not null;

    /// <summary>
    /// Whether the command is executed when it is sent. Executing is the default; the operator can
    /// choose to only paste it instead.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PasteOnlyMode), nameof(RunText))]
    private bool executeMode;

    /// <summary>Whether the command is only delivered, ready for the operator to review at the prompt.</summary>
    public bool PasteOnlyMode => !ExecuteMode;

    /// <summary>The error from the last attempt, or null when it succeeded or none was made.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? Error { get; private set; }

    /// <summary>Whether an error is showing.</summary>
    public bool HasError => Error is not null;

    /// <summary>Whether a send is in progress.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand), nameof(PasteBufferCommand))]
    public partial bool IsBusy { get; private set; }

    /// <summary>The target the command will be sent to, or null when there is nowhere to send it.</summary>
    public SnippetTarget? Chosen => IsNewTerminalChosen ? SelectedNewTerminal : _chosen;

    /// <summary>The terminals an active Broadcast run will currently deliver to.</summary>
    public IReadOnlyCollection<TerminalTabViewModel> BroadcastTargets => _broadcastTo;

    /// <summary>The primary button's text, naming where the snippet is going.</summary>
    public string RunText
    {
        get
        {
            if (IsBroadcast)
            {
                string count = _broadcastTo.Count.ToString(CultureInfo.CurrentCulture);
                return ExecuteMode
                    ? Localized.Format("Run on {0} terminals", count)
                    : Localized.Format("Paste into {0} terminals", count);
            }

            string? label = Chosen?.Tab?.Title ?? Chosen?.ConnectionName;
            return label is null
                ? ExecuteMode ? Localized.Of("Run") : Localized.Of("Paste")
                : ExecuteMode
                    ? Localized.Format("Run on {0}", label)
                    : Localized.Format("Paste into {0}", label);
        }
    }

    /// <summary>Cancels any send still in progress, for when the dialog closes.</summary>
    public void CancelPendingWork()
    {
        // Cancels the token shared by every send from this dialog; it is never reset, so sends
        // after closing are cancelled at once.
        _closing.Cancel();
    }

    /// <summary>Chooses where the command is going.</summary>
    [RelayCommand]
    private void Choose(SnippetDestination? destination)
    {
        if (destination is not { IsAvailable: true })
        {
            return;
        }
        // In broadcast mode a click toggles membership and leaves _chosen untouched, so turning
        // broadcast off returns to the earlier single target.
        if (IsBroadcast)
        {
            // Broadcast sends only to remote panes. Local tabs are available for the single-target
            // mode, but they have no SSH transport to paste into.
            if (destination.Tab is not { IsRemote: true })
            {
                return;
            }
            // Remove returning false means the tab was not selected, so the click toggles it in;
            // clicking again takes it back out.
            if (!_broadcastTo.Remove(destination.Tab))
            {
                _broadcastTo.Add(destination.Tab);
            }
        }
        else
        {
            _chosen = destination.Target;
        }
        // Any change of destination clears a stale error from the previous attempt.
        Error = null;
        Rebuild();
    }

    /// <summary>Chooses the shared SSH source for the explicit new-terminal command action.</summary>
    [RelayCommand]
    private void ChooseNewTerminal()
    {
        // Ignored in broadcast mode, which never opens a new tab, and when there is no saved
        // connection to open.
        if (IsBroadcast || SelectedNewTerminal is null)
        {
            return;
        }
        _chosen = SelectedNewTerminal;
        Error = null;
        Rebuild();
    }

    /// <summary>Chooses to run the command now.</summary>
    [RelayCommand]
    private void UseExecute()
    {
        ExecuteMode = true;
    }

    /// <summary>Chooses to deliver the command without running it, ready for the operator to review.</summary>
    [RelayCommand]
    private void UsePasteOnly()
    {
        ExecuteMode = false;
    }

    /// <summary>Copies the command to the clipboard without sending it.</summary>
    [RelayCommand]
    private async Task CopyAsync()
    {
        // Copy ignores IsBusy and never closes the modal; it only shows or clears an error.
        SnippetActionOutcome outcome = await _runner.CopyAsync(Snippet);
        Error = outcome.Succeeded ? null : outcome.Message;
    }

    /// <summary>
    /// Broadcast needs at least one selected tab; single-target mode needs a resolved destination.
    /// Both are blocked while a send is running, which prevents double sends.
    /// </summary>
    private bool CanSend() => !IsBusy && (IsBroadcast ? _broadcastTo.Count > 0 : Chosen is not null);

    /// <summary>Sends the command to the chosen terminal, opening a new one first when that is the destination.</summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private Task RunAsync() => SendAsync(ExecuteMode);

    /// <summary>Pastes the command without executing it, the one-click double for <see cref="PasteOnlyMode"/>.</summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private Task PasteBufferAsync() => SendAsync(false);

    /// <summary>
    /// Resolves the destination and performs one operation on it. The modal closes only when every
    /// requested target succeeds; otherwise it stays open and reports the failures.
    /// </summary>
    private async Task SendAsync(bool run)
    {
        // Re-checked here because the command's enabled state can lag behind a change made between
        // the click and the call.
        if (!CanSend())
        {
            return;
        }
        IsBusy = true;
        Error = null;
        try
        {
            IReadOnlyList<TerminalTabViewModel> tabs = await ResolveAsync();
            // An empty list means the new tab failed to open or nothing was chosen; the label
            // falls back to an empty string when Chosen is null.
            if (tabs.Count == 0)
            {
                Error = Localized.Format(
                    "{0} could not be opened, so nothing was sent.",
                    Chosen?.Label ?? string.Empty);
                return;
            }

            // Pastes go to one terminal at a time, so failures come back in order.
            IReadOnlyList<SnippetActionOutcome> outcomes;
            if (run)
            {
                outcomes = await _runner.RunOnAsync(Snippet, tabs, _closing.Token);
            }
            else
            {
                // Paste-only sends to each tab in turn, awaiting every paste before the next, so
                // the outcomes list lines up with tabs for the recording loop below.
                var pasted = new List<SnippetActionOutcome>(tabs.Count);
                foreach (TerminalTabViewModel tab in tabs)
                {
                    pasted.Add(await _runner.PasteAsync(Snippet, tab, _closing.Token));
                }

                outcomes = pasted;
            }

            // Pairs each tab with its outcome by index, so RunOnAsync is assumed to return exactly
            // one outcome per tab, in the same order; a shorter list would throw here and land in
            // the generic error.
            for (var index = 0; index < tabs.Count; index++)
            {
                Record(tabs[index], outcomes[index], run);
            }

            // Distinct collapses identical messages, so four tabs failing for the same reason show
            // that reason once rather than four times.
            List<string> failures = outcomes
                .Where(outcome => !outcome.Succeeded)
                .Select(outcome => outcome.Message)
                .Distinct()
                .ToList();
            int successes = outcomes.Count(outcome => outcome.Succeeded);
            // FirstOrDefault with -1 as the default tells "no success" apart from a success at
            // index 0; firstSuccess is -1 only when every outcome failed, and then the caller is
            // never notified.
            int firstSuccess = Enumerable.Range(0, tabs.Count).FirstOrDefault(index => outcomes[index].Succeeded, -1);
            if (firstSuccess >= 0)
            {
                string count = successes.ToString(CultureInfo.CurrentCulture);
                // A single success passes the runner's own outcome through unchanged; two or more
                // are summarised, e.g. 3 of 4 broadcast tabs succeeding gives "Ran \"name\" in 3
                // terminals."
                SnippetActionOutcome delivery = successes == 1
                    ? outcomes[firstSuccess]
                    : run
                        ? new SnippetActionOutcome(true, Localized.Format(
                            "Ran \"{0}\" in {1} terminals.", Snippet.Name, count))
                        : new SnippetActionOutcome(true, Localized.Format(
                            "Pasted \"{0}\" into {1} terminals.", Snippet.Name, count));
                // The caller hears about a run once, keyed to the first tab that took the command,
                // and only when at least one did. On a partial failure it receives a failed
                // outcome carrying the joined failure messages instead of the success summary.
                _delivered(
                    tabs[firstSuccess],
                    failures.Count == 0 ? delivery : new SnippetActionOutcome(false, string.Join(" ", failures)),
                    FocusTarget);
            }
            if (failures.Count > 0)
            {
                Error = string.Join(" ", failures);
                // The destination rows and the live-session count refresh even on a partial failure.
                Rebuild();
                return;
            }
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            // Closing while an SSH channel was opening. Do not report a failure into a destroyed view.
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "A snippet could not be sent from the run dialog");
            Error = Localized.Of("Allalin could not send that snippet. Try again.");
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the Run and Paste commands
            // are re-enabled even after a failure.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Resolves the currently chosen destination(s) into live terminals, opening a new tab when the
    /// destination is a saved SSH connection.
    /// </summary>
    private async Task<IReadOnlyList<TerminalTabViewModel>> ResolveAsync()
    {
        if (IsBroadcast)
        {
            // Walks _sessions rather than the set so broadcast delivery follows display order, and
            // only tabs still present in this dialog's list can be reached.
            return _sessions.Select(target => target.Tab!)
                .Where(_broadcastTo.Contains)
                .ToList();
        }

        SnippetTarget? chosen = Chosen;
        if (chosen is null)
        {
            return [];
        }
        // The token lets closing the dialog abandon a new tab that is still connecting; a null
        // result is treated as "could not be opened".
        TerminalTabViewModel? opened = await chosen.Open(_closing.Token);
        return opened is null ? [] : [opened];
    }

    /// <summary>Records one terminal delivery in the activity log.</summary>
    private void Record(TerminalTabViewModel tab, SnippetActionOutcome outcome, bool run)
    {
        // Both checks are needed: RecordActivity is a bindable flag and could be set true even
        // when no log was supplied.
        if (!RecordActivity || _activity is null)
        {
            return;
        }

        string verb = run ? "Ran" : "Pasted";
        string preposition = run ? "in" : "into";
        string summary = outcome.Succeeded
            ? $"{verb} the snippet \"{Snippet.Name}\" {preposition} the terminal {tab.Title}."
            : $"Sending the snippet \"{Snippet.Name}\" to the terminal {tab.Title} failed: the session was not connected or did not take it.";
        // The summary names the snippet and terminal but never the command text; the connection
        // name is logged only for remote tabs.
        _activity.Record(
            ActivityKind.SnippetRun,
            outcome.Succeeded ? ActivityOutcome.Success : ActivityOutcome.Failure,
            summary,
            tab.RemoteConnectionId,
            tab.IsRemote ? tab.Title : null,
            Snippet.Name);
    }

    /// <summary>The destination the modal opens on: an open SSH session, else any open terminal, else a way to open one.</summary>
    private SnippetTarget? Preselect()
    {
        // Preference order: live remote on screen, any live remote, live on screen, any live, a
        // new SSH tab, then any available closed-or-not session row.
        var sessions = _sessions.Where(target => target.Tab!.IsLive).ToList();
        return sessions.FirstOrDefault(target => target.IsOnScreen && target.Tab!.IsRemote)
            ?? sessions.FirstOrDefault(target => target.Tab!.IsRemote)
            ?? sessions.FirstOrDefault(target => target.IsOnScreen)
            ?? sessions.FirstOrDefault()
            ?? NewTerminals.FirstOrDefault()
            ?? _sessions.FirstOrDefault(target => target.IsAvailable);
    }

    private void Rebuild()
    {
        // Rows are rebuilt from scratch rather than updated, so each SnippetDestination reflects
        // the current selection and broadcast mode.
        Destinations.Clear();
        foreach (SnippetTarget target in _sessions)
        {
            var selected = IsBroadcast
                ? _broadcastTo.Contains(target.Tab!)
                : ReferenceEquals(target, _chosen);
            Destinations.Add(new SnippetDestination(target, selected, IsBroadcast));
        }
        // These values are derived from fields the generator does not track, so they are raised by
        // hand after every selection change.
        OnPropertyChanged(nameof(Chosen));
        OnPropertyChanged(nameof(IsNewTerminalChosen));
        OnPropertyChanged(nameof(ShowsNewTerminalRow));
        OnPropertyChanged(nameof(LiveSessionCount));
        OnPropertyChanged(nameof(CanBroadcast));
        OnPropertyChanged(nameof(BroadcastText));
        OnPropertyChanged(nameof(RunText));
        RunCommand.NotifyCanExecuteChanged();
        PasteBufferCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsBroadcastChanged(bool value)
    {
        // Every switch, on or off, resets the broadcast set; turning broadcast on selects all live
        // remote tabs, so it starts with LiveSessionCount tabs.
        _broadcastTo.Clear();
        if (value)
        {
            foreach (SnippetTarget target in _sessions.Where(target =>
                target.Tab is { IsLive: true, IsRemote: true }))
            {
                _broadcastTo.Add(target.Tab!);
            }
        }
        Error = null;
        Rebuild();
    }

    partial void OnSelectedNewTerminalChanged(SnippetTarget? value)
    {
        // Clearing the selection, or changing it during broadcast, leaves _chosen as it was.
        if (value is not null && !IsBroadcast)
        {
            _chosen = value;
            Error = null;
            Rebuild();
        }
    }
}
