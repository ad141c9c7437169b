using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>
/// Asks about a remote change with a window rather than a message box.
/// </summary>
/// <remarks>
/// One window per file. Whatever closes the window without a stated choice leaves the
/// decision as "not chosen".
/// </remarks>
public sealed class DialogConflictResolutionPrompts : ConflictResolutionPrompts
{
    private readonly PendingConflicts _pending;
    private readonly ConflictPreviewSource _previews;
    private readonly ILogger<ConflictResolutionViewModel> _screenLogger;
    private readonly ILogger<DialogConflictResolutionPrompts> _logger;

    /// <summary>Creates the prompt.</summary>
    /// <param name="pending">The one window per file.</param>
    /// <param name="previews">For the views the window shows.</param>
    /// <param name="screenLogger">For the screen's own diagnostics.</param>
    /// <param name="logger">For this prompt's own diagnostics.</param>
    public DialogConflictResolutionPrompts(PendingConflicts pending, ConflictPreviewSource previews,
        ILogger<ConflictResolutionViewModel> screenLogger, ILogger<DialogConflictResolutionPrompts> logger)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(previews);
        ArgumentNullException.ThrowIfNull(screenLogger);
        ArgumentNullException.ThrowIfNull(logger);
        _pending = pending;
        _previews = previews;
        _screenLogger = screenLogger;
        _logger = logger;
    }

    /// <inheritdoc />
    public override async Task<ConflictResolutionChoice> ResolveAsync(
        ConflictDetails conflict, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conflict);
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner == null)
        {
            // Nothing to ask in, so the conflict is left undecided.
            _logger.LogWarning(
                "A conflict on connection {ConnectionId} was left undecided because there is no window to resolve it in",
                conflict.ConnectionId);
            return ConflictResolutionChoice.Undecided;
        }

        // Keyed per file: created is true only for the first caller, and later callers share the
        // same pending decision.
        var pending = _pending.Begin(conflict, out var created);
        if (created)
            Open(pending, owner);
        else
        {
            // One window per file, so a second call waits on the same answer rather than
            // opening another window asking the same question.
            _logger.LogInformation(
                "A conflict on {Path} of connection {ConnectionId} is already open, so it was brought forward rather than asked about a second time",
                pending.Details.Path, pending.Details.ConnectionId);
            BringForward(pending);
        }
        // Cancelling stops only this caller's wait; the window and the decision it records are
        // left as they are.
        return await pending.Decision.WaitAsync(cancellationToken);
    }

    /// <summary>Creates the window around a conflict nobody has been asked about yet.</summary>
    private void Open(PendingConflict pending, Window owner)
    {
        // The view model's Choice is what gets recorded when the window closes, so a close without
        // a stated choice records whatever that property holds.
        var viewModel = new ConflictResolutionViewModel(pending.Details, _previews, _screenLogger, null);
        var window = ConflictResolutionDialog.For(viewModel);

        // Brought forward rather than opened a second time, for the same question asked
        // again while this is still in front of the person.
        EventHandler activate = (_, _) => window.Activate();
        pending.Activated += activate;
        // Loaded when it opens, not before, so the previews draw in front of the person
        // rather than as a second wait under the window.
        window.Opened += (_, _) => viewModel.LoadPreviewsAsync();
        // Whatever ends the window, the decision is recorded with the view model's choice.
        window.Closed += (_, _) =>
        {
            // Unhooked first, so a later Activate on this pending conflict never reaches a closed
            // window.
            pending.Activated -= activate;
            Decide(pending, viewModel.Choice);
        };
        // Modeless, unlike the other dialogs, so several files' conflicts can be open at once and
        // this method returns at once.
        window.Show(owner);
    }

    /// <summary>Brings an open conflict window forward for a question already being asked.</summary>
    private void BringForward(PendingConflict pending)
    {
        try
        {
            // Raises Activated, which reaches the window through the handler hooked up in Open.
            pending.Activate();
        }
        catch (Exception exception)
        {
            // A failed raise leaves the window where it is, which is not worth failing
            // the decision over: the person still has it to answer.
            _logger.LogWarning(exception, "Bringing the conflict window for {Path} forward failed",
                pending.Details.Path);
        }
    }

    /// <summary>
    /// Records the outcome of a closed window.
    /// </summary>
    private void Decide(PendingConflict pending, ConflictResolutionChoice choice)
    {
        try
        {
            // By key rather than by object, so the decision goes to whatever entry is registered
            // for this file.
            _pending.Decide(pending.Key, choice);
        }
        catch (Exception exception)
        {
            // Logged rather than rethrown, since this runs as the window closes.
            _logger.LogError(exception, "Recording the decision on the conflict for {Path} failed",
                pending.Details.Path);
        }
    }

    /// <summary>The conflict window's host: the active window, falling back to the main one.</summary>
    private static Window? OwnerWindow()
    {
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        return lifetime?.Windows.FirstOrDefault(window => window.IsActive)
            ?? lifetime?.MainWindow;
    }
}
