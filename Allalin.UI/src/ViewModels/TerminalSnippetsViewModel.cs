using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The Snippets panel shown beside the focused terminal, listing the user's saved snippets
/// so a command can be pasted or run into that terminal without leaving it or retyping it.
/// </summary>
/// <remarks>
/// The panel follows the focused terminal: <see cref="Follow"/> repoints it at another tab.
/// Paste and Run are offered only while the followed terminal is connected.
/// </remarks>
public sealed partial class TerminalSnippetsViewModel : ViewModelBase, IDisposable
{
    private readonly SnippetRunner _runner;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger _logger;
    private readonly Action _showManager;

    private TerminalTabViewModel? _target;
    private bool _disposed;

    /// <summary>The snippets currently shown, after the search has been applied.</summary>
    public ObservableCollection<SnippetCardViewModel> VisibleSnippets { get; } = new();

    /// <param name="runner">Sends snippets to a terminal.</param>
    /// <param name="dispatcher">Marshals library changes onto the UI thread.</param>
    /// <param name="logger">Records failures the panel recovers from.</param>
    /// <param name="showManager">Shows the snippet manager when the user asks to manage snippets.</param>
    /// <exception cref="ArgumentNullException">A collaborator is missing.</exception>
    public TerminalSnippetsViewModel(
        SnippetRunner runner,
        IUiDispatcher dispatcher,
        ILogger logger,
        Action showManager)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(showManager);

        _runner = runner;
        _dispatcher = dispatcher;
        _logger = logger;
        _showManager = showManager;

        _runner.Library.Changed += OnLibraryChanged;
        // The panel subscribes before the first Rebuild, so a change in language or library that
        // happens during construction is not missed.
        RedrawWhenTheLanguageChanges();
        Rebuild();
    }

    /// <summary>The panel's heading.</summary>
    public static string PanelTitle => Localized.Of("Snippets");

    /// <summary>The hover tip on the panel toggle.</summary>
    public static string ToggleHint => Localized.Of("Show or hide your saved snippets beside the terminal");

    /// <summary>The search box placeholder.</summary>
    public static string SearchPlaceholder => Localized.Of("Search snippets");

    /// <summary>The copy button label.</summary>
    public static string CopyText => Localized.Of("Copy");

    /// <summary>The paste button label.</summary>
    public static string PasteText => Localized.Of("Paste");

    /// <summary>The run button label.</summary>
    public static string RunText => Localized.Of("Run");

    /// <summary>The hover tip on the paste button.</summary>
    public static string PasteHint => Localized.Of("Type it into the terminal without running it");

    /// <summary>The hover tip on the run button.</summary>
    public static string RunHint => Localized.Of("Run it in this terminal's session");

    /// <summary>The hover tip on the copy button.</summary>
    public static string CopyHint => Localized.Of("Copy the command to the clipboard");

    /// <summary>The label of the manage-snippets button.</summary>
    public static string ManageText => Localized.Of("Manage snippets");

    /// <summary>The label of the button that opens the editor for a new snippet.</summary>
    public static string NewSnippetText => Localized.Of("New snippet");

    /// <summary>The accessible name of the close button.</summary>
    public static string CloseName => Localized.Of("Close the Snippets panel");

    /// <summary>The note shown when the user has saved no snippets.</summary>
    public static string EmptyText => Localized.Of("No snippets yet. Create one to reuse it in any terminal.");

    /// <summary>The note shown when the search matches nothing.</summary>
    public static string NoMatchText => Localized.Of("No snippet matches that search.");

    /// <summary>The accessible name of the snippet list.</summary>
    public static string SnippetListName => Localized.Of("Saved snippets");

    /// <summary>The accessible name of the dismiss button on the result note.</summary>
    public static string DismissName => Localized.Of("Dismiss");

    /// <summary>Whether the panel is shown.</summary>
    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    /// <summary>What the user has typed to filter the snippets.</summary>
    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    /// <summary>The outcome of the last action, or null before any has run.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFeedback))]
    public partial string? Feedback { get; private set; }

    /// <summary>Whether <see cref="Feedback"/> reports a failure rather than a success.</summary>
    [ObservableProperty]
    public partial bool FeedbackIsError { get; private set; }

    /// <summary>Whether there is an outcome to show.</summary>
    public bool HasFeedback => Feedback is not null;

    /// <summary>The terminal the panel currently sends to, or null when none is shown.</summary>
    public TerminalTabViewModel? Target => _target;

    /// <summary>Whether there is a connected terminal to paste a snippet into.</summary>
    public bool CanSend => _target?.IsLive ?? false;

    /// <summary>Whether the system clipboard can be reached.</summary>
    public bool CanCopy => _runner.CanCopy;

    /// <summary>The terminal the panel is pointed at, shown to the user.</summary>
    public string TargetText
        => _target is null
            ? Localized.Of("No terminal is shown.")
            : _target.IsLive
                ? Localized.Format("Sends to {0}", _target.Label)
                : Localized.Format("{0} is not connected", _target.Label);

    /// <summary>Whether the user has saved no snippets at all.</summary>
    public bool IsEmpty => _runner.Library.IsLoaded && _runner.Library.Snippets.Count == 0;

    /// <summary>Whether the search matches nothing while snippets exist.</summary>
    public bool HasNoMatch => _runner.Library.Snippets.Count > 0 && VisibleSnippets.Count == 0;

    /// <summary>
    /// Points the panel at the terminal the user is working in, or stops following it.
    /// </summary>
    /// <param name="tab">The terminal to send to, or null when none is shown.</param>
    public void Follow(TerminalTabViewModel? tab)
    {
        // Following the same tab again returns early, which keeps OnTargetChanged from being
        // subscribed to it twice.
        if (ReferenceEquals(tab, _target))
        {
            return;
        }

        if (_target is not null)
        {
            // The handler is taken off the old tab before the field moves, or that tab would keep
            // this panel alive and keep raising its notifications.
            _target.PropertyChanged -= OnTargetChanged;
        }

        _target = tab;

        if (_target is not null)
        {
            _target.PropertyChanged += OnTargetChanged;
        }

        // Target, CanSend and TargetText all derive from _target, so they are raised together
        // after each switch, including the switch to null.
        NotifyTarget();
    }

    /// <summary>Records an action's outcome where the user will see it.</summary>
    /// <param name="outcome">The outcome to show.</param>
    /// <exception cref="ArgumentNullException"><paramref name="outcome"/> is null.</exception>
    public void Show(SnippetActionOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        // The error flag is set before the message, so by the time HasFeedback turns true the view
        // already knows which style to use.
        FeedbackIsError = !outcome.Succeeded;
        Feedback = outcome.Message;
    }

    /// <summary>Opens or closes the panel.</summary>
    [RelayCommand]
    private void Toggle() => IsOpen = !IsOpen;

    /// <summary>Closes the panel.</summary>
    [RelayCommand]
    private void Close() => IsOpen = false;

    /// <summary>Removes the result note.</summary>
    [RelayCommand]
    private void DismissFeedback() => Feedback = null;

    /// <summary>Opens the snippet manager, where snippets are created and edited.</summary>
    [RelayCommand]
    private void Manage() => _showManager();

    /// <summary>Opens the snippet editor for a new snippet.</summary>
    [RelayCommand]
    private async Task NewSnippetAsync()
    {
        var editor = new SnippetEditorViewModel(_runner.Library, _logger);
        if (await _runner.Prompts.EditSnippetAsync(editor))
        {
            // Only a saved edit produces a note; a cancelled editor leaves the previous feedback
            // unchanged.
            Show(new SnippetActionOutcome(true, Localized.Format("Saved \"{0}\".", editor.Name?.Trim())));
        }
    }

    /// <summary>Copies a snippet to the clipboard.</summary>
    [RelayCommand]
    private Task CopyAsync(SnippetCardViewModel? card)
        => Attempt(card, snippet => _runner.CopyAsync(snippet));

    /// <summary>Types a snippet into the terminal without running it.</summary>
    [RelayCommand]
    private Task PasteAsync(SnippetCardViewModel? card)
        => Attempt(card, snippet
            => _target is null
                ? Task.FromResult(new SnippetActionOutcome(false, Localized.Of("No terminal is shown.")))
                : _runner.PasteAsync(snippet, _target));

    /// <summary>Runs a snippet in the terminal.</summary>
    [RelayCommand]
    private Task RunAsync(SnippetCardViewModel? card)
        => Attempt(card, snippet
            => _target is null
                ? Task.FromResult(new SnippetActionOutcome(false, Localized.Of("No terminal is shown.")))
                : _runner.RunAsync(snippet, _target));

    /// <summary>Releases the library subscription and stops following a terminal.</summary>
    public void Dispose()
    {
        // A second Dispose returns here, so the event handlers are never removed twice.
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so a library rebuild already posted to the dispatcher sees it and
        // does nothing.
        _disposed = true;
        // Following null unsubscribes from the current tab, so Dispose reuses Follow's cleanup
        // instead of repeating it.
        Follow(null);
        _runner.Library.Changed -= OnLibraryChanged;
        StopRedrawingWhenTheLanguageChanges();
    }

    /// <inheritdoc />
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();
        // The cards are rebuilt so their text is produced again in the new language.
        Rebuild();
    }

    /// <summary>
    /// Resolves the card to its snippet, runs the action, and shows the outcome. A snippet that
    /// has gone away, or a thrown failure, is reported rather than allowed to escape the command.
    /// </summary>
    private async Task Attempt(
        SnippetCardViewModel? card,
        Func<Core.Snippet, Task<SnippetActionOutcome>> action)
    {
        // A command invoked without a card does nothing and leaves the previous note in place.
        if (card is null)
        {
            return;
        }

        // The card is only a snapshot, so the snippet is looked up again by Id and a snippet
        // deleted since the list was built is reported to the user.
        var snippet = _runner.Library.Find(card.Id);
        if (snippet is null)
        {
            Show(new SnippetActionOutcome(false, Localized.Of("That snippet no longer exists.")));
            return;
        }

        // The commands are async, so an exception escaping here would be lost or crash the UI; it
        // is logged and shown as a failure note instead.
        try
        {
            Show(await action(snippet));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A snippet action in the terminal panel failed");
            Show(new SnippetActionOutcome(false, Localized.Of("Allalin could not send that snippet. Try again.")));
        }
    }

    /// <summary>Tracks the followed terminal connecting and disconnecting.</summary>
    private void OnTargetChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // A null property name means every property may have changed, so it is handled like the
        // connection state, the connection and the label that TargetText and CanSend depend on.
        if (args.PropertyName is null
            or nameof(TerminalTabViewModel.State)
            or nameof(TerminalTabViewModel.Connection)
            or nameof(TerminalTabViewModel.Label))
        {
            NotifyTarget();
        }
    }

    /// <summary>Raises every property that reports the panel's terminal.</summary>
    private void NotifyTarget()
    {
        OnPropertyChanged(nameof(Target));
        OnPropertyChanged(nameof(CanSend));
        OnPropertyChanged(nameof(TargetText));
    }

    /// <summary>Rebuilds the list when the library changes, from any thread.</summary>
    private void OnLibraryChanged(object? sender, EventArgs args)
    {
        // The library may raise Changed from any thread, so the rebuild is posted to the UI thread
        // where VisibleSnippets may be changed.
        _dispatcher.Post(() =>
        {
            // A post queued before Dispose can still run after it; this check stops it from
            // rebuilding a panel that has already let go of the library.
            if (!_disposed)
            {
                Rebuild();
            }
        });
    }

    /// <summary>Refilters the snippets as the search text changes.</summary>
    partial void OnSearchTextChanged(string value) => Rebuild();

    /// <summary>Recomputes the visible snippets from the search text.</summary>
    private void Rebuild()
    {
        var library = _runner.Library;
        // A null search text is treated as empty, and splitting on spaces with empty entries
        // removed means an all-blank search yields no terms, so every snippet is kept by Matches.
        var terms = (SearchText ?? string.Empty).Split(
            ' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var cards = library.Snippets
            .Select(snippet => new SnippetCardViewModel(snippet, library.FindPackage(snippet.PackageId)?.Name))
            .Where(card => card.Matches(terms))
            .OrderByDescending(card => card.Snippet.LastUsedAtUtcTicks ?? long.MinValue)
            .ThenBy(card => card.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The list is cleared and refilled rather than replaced, because VisibleSnippets is a
        // get-only collection the view stays bound to.
        VisibleSnippets.Clear();
        foreach (var card in cards)
        {
            VisibleSnippets.Add(card);
        }

        // IsEmpty and HasNoMatch read the library and VisibleSnippets, which change without
        // raising their own notifications, so both are raised after every rebuild.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasNoMatch));
    }
}
