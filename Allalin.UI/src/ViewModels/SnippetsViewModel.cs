using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// What the Snippets page shows: the library the user saved, laid out as a list or as
/// grid cards, narrowed by a search, by the package it is filed under, by its tags and
/// by its category, and sorted the way the user chose.
/// </summary>
/// <remarks>
/// <para>
/// Everything the user sees is rebuilt from the library by <see cref="Rebuild" />: the
/// cards, the packages, and the tag and category counts.
/// </para>
/// <para>
/// The dialogs the buttons open come from <see cref="SnippetRunner" />'s prompts, so a
/// snippet is chosen, previewed and confirmed the same way here as in a terminal's
/// snippets panel. Whenever the library changes, from anywhere, this page follows.
/// </para>
/// </remarks>
public sealed partial class SnippetsViewModel : ViewModelBase, IDisposable, ISnippetCardActions
{
    private readonly SnippetRunner _runner;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger _logger;
    private readonly Func<IReadOnlyList<SnippetTarget>> _targets;
    private readonly Action<TerminalTabViewModel, SnippetActionOutcome, bool> _delivered;
    private readonly ActivityLog? _activity;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Selected tags use the same comparer as the tag chips and the tag filter, so case is treated
    /// alike in all three.
    /// </summary>
    private readonly HashSet<string> _selectedTags = new(ConnectionTags.Comparer);
    private string? _selectedCategory;
    private SnippetScope _selectedScope;
    private bool _disposed;

    /// <summary>Creates the page's view model.</summary>
    /// <param name="runner">
    /// Runs, copies and edits snippets, and owns the library.
    /// </param>
    /// <param name="dispatcher">
    /// Runs background events on the dispatcher's thread.
    /// </param>
    /// <param name="logger">Receives diagnostics.</param>
    /// <param name="targets">
    /// The terminal tabs a snippet can be sent to.
    /// </param>
    /// <param name="delivered">
    /// Shows a message saying what a snippet did in a terminal.
    /// </param>
    /// <param name="clock">
    /// Works out how long ago each snippet was last run.
    /// </param>
    /// <param name="activity">The activity log handed to the run dialog.</param>
    public SnippetsViewModel(
        SnippetRunner runner,
        IUiDispatcher dispatcher,
        ILogger logger,
        Func<IReadOnlyList<SnippetTarget>> targets,
        Action<TerminalTabViewModel, SnippetActionOutcome, bool> delivered,
        TimeProvider? clock = null,
        ActivityLog? activity = null)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(delivered);

        _runner = runner;
        _dispatcher = dispatcher;
        _logger = logger;
        _targets = targets;
        _delivered = delivered;
        _activity = activity;
        // With no clock given, "last run" times are measured against the system clock.
        _clock = clock ?? TimeProvider.System;

        _selectedScope = new SnippetScope(
            SnippetScopeKind.All, packageId: null, AllSnippetsText, count: 0, isSelected: true);

        // The first choice is the default sort set just below.
        SortChoices = new[]
        {
            new SnippetSortChoice(SnippetSort.LastUsed, Localized.Of("Last used")),
            new SnippetSortChoice(SnippetSort.MostUsed, Localized.Of("Most used")),
            new SnippetSortChoice(SnippetSort.Name, Localized.Of("Name")),
            new SnippetSortChoice(SnippetSort.Newest, Localized.Of("Newest"))
        };
        // SelectedSort's change handler calls Rebuild, so this first Rebuild already reads
        // _selectedScope. That is why _selectedScope has to be set above, before this line.
        SelectedSort = SortChoices[0];

        // Dispose unhooks this handler. Until then the library keeps this view model alive.
        _runner.Library.Changed += OnLibraryChanged;
        // Changing the language goes through RedrawForLanguage, which rebuilds every derived
        // string.
        RedrawWhenTheLanguageChanges();
        Rebuild();
    }

    /// <summary>Gets the library the page is a window onto.</summary>
    public SnippetLibrary Library => _runner.Library;

    /// <summary>Gets the page's title.</summary>
    public static string PageTitle => Localized.Of("Snippets Manager");

    /// <summary>Gets the short line under the title.</summary>
    public static string PageSubtitle =>
        Localized.Of("Create, organize and run reusable shell commands and multi-line scripts in your terminals.");

    /// <summary>Gets the heading of the create button.</summary>
    public static string NewSnippetText => Localized.Of("New snippet");

    /// <summary>Gets the hint under the create button's heading.</summary>
    public static string NewSnippetHint =>
        Localized.Of("Save a command or script to reuse in any terminal");

    /// <summary>Gets the heading of the button that creates a package.</summary>
    public static string NewPackageText => Localized.Of("New package");

    /// <summary>Gets the hint under that button's heading.</summary>
    public static string NewPackageHint => Localized.Of("Create a package to file snippets under");

    /// <summary>Gets the search box's empty prompt.</summary>
    public static string SearchPlaceholder =>
        Localized.Of("Search snippets, commands or tags");

    /// <summary>Gets the label over the sort menu.</summary>
    public static string SortLabel => Localized.Of("Sort by");

    /// <summary>Gets the list layout button's label.</summary>
    public static string ListText => Localized.Of("List");

    /// <summary>Gets the grid layout button's label.</summary>
    public static string GridText => Localized.Of("Grid");

    /// <summary>Gets the heading over the packages and scopes list.</summary>
    public static string PackagesHeading => Localized.Of("Packages and scope");

    /// <summary>Gets the row that shows every snippet whatever its package.</summary>
    public static string AllSnippetsText => Localized.Of("All snippets");

    /// <summary>Gets the row that shows snippets not filed under a package.</summary>
    public static string UnfiledText => Localized.Of("Not in a package");

    /// <summary>Gets the tags heading.</summary>
    public static string TagsHeading => Localized.Of("Filter by tags");

    /// <summary>Gets the button that clears the tag filters.</summary>
    public static string ClearText => Localized.Of("Clear");

    /// <summary>Gets the tip on the button that clears the tag filters.</summary>
    public static string ClearTagsHint => Localized.Of("Stop filtering by tags");

    /// <summary>Gets the heading above the snippet list.</summary>
    public static string LibraryHeading => Localized.Of("Library");

    /// <summary>Gets the copy button's label.</summary>
    public static string CopyText => Localized.Of("Copy");

    /// <summary>Gets the edit button's label.</summary>
    public static string EditText => Localized.Of("Edit");

    /// <summary>Gets the duplicate button's label.</summary>
    public static string DuplicateText => Localized.Of("Duplicate");

    /// <summary>Gets the delete button's label.</summary>
    public static string DeleteText => Localized.Of("Delete");

    /// <summary>Gets the move-to menu's heading.</summary>
    public static string MoveToText => Localized.Of("Move to package");

    /// <summary>Gets the suffix that marks a card's terminals as closed.</summary>
    public static string NotConnectedSuffix => Localized.Of("not connected");

    /// <summary>Gets the accessible name of the category list.</summary>
    public static string CategoriesName => Localized.Of("Categories");

    /// <summary>Gets the accessible name of the snippet list.</summary>
    public static string SnippetListName => Localized.Of("Saved snippets");

    /// <summary>Gets the empty-state heading.</summary>
    public static string EmptyTitle => Localized.Of("No snippets yet");

    /// <summary>Gets the empty-state text.</summary>
    public static string EmptyText =>
        Localized.Of(
            "Save the commands you type again and again, then copy, paste or run them in any SSH terminal.");

    /// <summary>Gets the text shown when a filter hides every snippet.</summary>
    public static string NoMatchText => Localized.Of("No snippet matches these filters.");

    /// <summary>Gets the label of the button that clears every filter.</summary>
    public static string ClearFiltersText => Localized.Of("Clear filters");

    /// <summary>Gets the footer line about where snippets are stored.</summary>
    public static string StoredLocallyText => Localized.Of("Stored on this computer");

    /// <summary>Gets the footer line about the snippets panel on a terminal.</summary>
    public static string TerminalPanelHint =>
        Localized.Of("Snippets are also in every terminal's Snippets panel.");

    /// <summary>Gets the sorts the user can choose from.</summary>
    public IReadOnlyList<SnippetSortChoice> SortChoices { get; }

    /// <summary>Gets or sets the search string.</summary>
    [ObservableProperty]
    public partial string? SearchText { get; set; }

    /// <summary>Gets or sets the sort the user chose.</summary>
    [ObservableProperty]
    public partial SnippetSortChoice? SelectedSort { get; set; }

    /// <summary>Gets whether the snippets are laid out as grid cards.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListLayout))]
    public partial bool IsGridLayout { get; set; }

    /// <summary>Gets whether the snippets are laid out as a list of rows.</summary>
    public bool IsListLayout => !IsGridLayout;

    /// <summary>Gets the line, if any, about what a command just did.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    public partial string? StatusMessage { get; private set; }

    /// <summary>Gets a value indicating whether the line, if any, reports a failure.</summary>
    [ObservableProperty]
    public partial bool StatusIsError { get; private set; }

    /// <summary>Gets a value indicating whether there is a line to show it with.</summary>
    public bool HasStatus => StatusMessage is not null;

    /// <summary>Gets the package the list is narrowed to.</summary>
    public SnippetScope SelectedScope => _selectedScope;

    /// <summary>Gets the category the list is narrowed to.</summary>
    public string? SelectedCategory => _selectedCategory;

    /// <summary>Gets the tags the list is narrowed to, all of which a snippet must wear.</summary>
    public IReadOnlyCollection<string> SelectedTags => _selectedTags;

    /// <summary>Gets how many snippets there are in all.</summary>
    public int TotalCount => Library.Snippets.Count;

    /// <summary>Gets a value indicating whether there is a snippet to show.</summary>
    public bool HasSnippets => TotalCount > 0;

    /// <summary>
    /// Gets a value indicating whether there is nothing saved yet, as distinct from a
    /// filter that hides every snippet.
    /// </summary>
    public bool IsEmpty => Library.IsLoaded && TotalCount == 0;

    /// <summary>Gets a value indicating whether there are snippets but none show.</summary>
    public bool HasNoMatch => TotalCount > 0 && VisibleSnippets.Count == 0;

    /// <summary>Gets a value indicating whether there is anything to filter by.</summary>
    public bool HasTagFilters => TagFilters.Count > 0;

    /// <summary>Gets a value indicating whether the list is narrowed by a tag.</summary>
    public bool IsFilteringByTags => _selectedTags.Count > 0;

    /// <summary>Gets a value indicating whether anything narrows the list down.</summary>
    public bool IsFiltered =>
        IsFilteringByTags
        || _selectedCategory is not null
        || _selectedScope.Kind != SnippetScopeKind.All
        || !string.IsNullOrWhiteSpace(SearchText);

    /// <summary>Gets how many snippets there are in all, worded for the page.</summary>
    public string SnippetCountText => TotalCount == 1
        ? Localized.Of("1 snippet saved")
        : Localized.Format("{0} snippets saved", TotalCount.ToString(System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>Gets how many packages there are, worded for the page.</summary>
    public string PackageCountText => Library.Packages.Count == 1
        ? Localized.Of("1 package")
        : Localized.Format("{0} packages", Library.Packages.Count.ToString(System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>Gets the runs across every snippet, worded for the page.</summary>
    public string TotalRunsText => Localized.Format(
        "{0} runs in all",
        Library.Snippets.Sum(snippet => (long)snippet.RunCount).ToString("N0", System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>Gets how many snippets always ask before they run.</summary>
    public string AskFirstCountText => Localized.Format(
        "{0} ask before running",
        Library.Snippets.Count(snippet => snippet.RequiresConfirmation).ToString(System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>Gets how many snippets the current filters show out of how many there are.</summary>
    public string ShowingText => Localized.Format(
        "Showing {0} of {1}",
        VisibleSnippets.Count.ToString(System.Globalization.CultureInfo.CurrentCulture),
        TotalCount.ToString(System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>Gets the snippets the narrowing criteria leave in, in the chosen order.</summary>
    public ObservableCollection<SnippetCardViewModel> VisibleSnippets { get; } = new();

    /// <summary>Gets the categories, with one first that shows every snippet.</summary>
    public ObservableCollection<SnippetCategoryFilter> Categories { get; } = new();

    /// <summary>
    /// Gets the packages there are and the two rows that show every snippet, or only the
    /// snippets with no package.
    /// </summary>
    /// <remarks>
    /// "Not in a package" is its own row rather than a category, because a snippet is
    /// put under a package in the library, not by naming one on itself, and it still has
    /// a category of its own.
    /// </remarks>
    public ObservableCollection<SnippetScope> Scopes { get; } = new();

    /// <summary>Gets the tags the snippets have between them.</summary>
    public ObservableCollection<SnippetTagFilter> TagFilters { get; } = new();

    /// <summary>Gets a value indicating whether the user could copy a snippet.</summary>
    public bool CanCopy => _runner.CanCopy;

    /// <summary>Loads the library the first time the page is shown.</summary>
    /// <param name="cancellationToken">Cancels the load.</param>
    /// <returns>A task that completes once the library has loaded.</returns>
    public Task LoadAsync(CancellationToken cancellationToken = default)
        => Library.LoadAsync(cancellationToken);

    /// <summary>Lays the snippets out as rows of a list.</summary>
    [RelayCommand]
    private void ShowList() => IsGridLayout = false;

    /// <summary>Lays the snippets out as grid cards.</summary>
    [RelayCommand]
    private void ShowGrid() => IsGridLayout = true;

    /// <summary>Narrows the library to one category, or shows every snippet.</summary>
    /// <param name="filter">The filter chosen, or <see langword="null" /> for all.</param>
    [RelayCommand]
    private void SelectCategory(SnippetCategoryFilter? filter)
    {
        // A null filter, or the filter for all categories, clears the category.
        _selectedCategory = filter?.Category;
        Rebuild();
    }

    /// <summary>
    /// Narrows the library to one of its packages, or to the snippets with none, or
    /// shows every snippet.
    /// </summary>
    /// <param name="scope">The scope chosen.</param>
    [RelayCommand]
    private void SelectScope(SnippetScope? scope)
    {
        if (scope is null)
        {
            return;
        }

        _selectedScope = scope;
        Rebuild();
    }

    /// <summary>Adds a tag to the filters, or removes one the user had added.</summary>
    /// <param name="filter">The tag chosen.</param>
    [RelayCommand]
    private void ToggleTag(SnippetTagFilter? filter)
    {
        if (filter is null)
        {
            return;
        }

        // Remove returns false when the tag was not selected, which makes this a toggle: remove it
        // if present, add it if not.
        if (!_selectedTags.Remove(filter.Tag))
        {
            _selectedTags.Add(filter.Tag);
        }

        Rebuild();
    }

    /// <summary>Removes every tag filter.</summary>
    [RelayCommand]
    private void ClearTags()
    {
        _selectedTags.Clear();
        Rebuild();
    }

    /// <summary>Removes every filter, so the whole library shows again.</summary>
    [RelayCommand]
    private void ClearFilters()
    {
        _selectedTags.Clear();
        _selectedCategory = null;
        // A new All scope is made here because RebuildScopes replaces it with the counted row
        // anyway.
        _selectedScope = new SnippetScope(
            SnippetScopeKind.All, packageId: null, AllSnippetsText, count: 0, isSelected: true);
        // Setting SearchText rebuilds on its own. Tags, category and scope are cleared first, so
        // that rebuild already sees them cleared.
        SearchText = null;
        Rebuild();
    }

    /// <summary>Clears the line about what a command just did.</summary>
    [RelayCommand]
    private void DismissStatus() => StatusMessage = null;

    /// <summary>Opens the form that saves a new snippet.</summary>
    [RelayCommand]
    private async Task NewSnippetAsync()
    {
        // A new snippet starts in the selected package. For "All snippets" and "Not in a package"
        // the package id is null, so it starts unfiled.
        var editor = new SnippetEditorViewModel(Library, _logger, packageId: _selectedScope.PackageId);
        if (await _runner.Prompts.EditSnippetAsync(editor, default))
        {
            Report(new SnippetActionOutcome(true, Localized.Format("Saved \"{0}\".", editor.Name?.Trim())));
        }
    }

    /// <summary>Opens the form that edits a card's snippet.</summary>
    /// <param name="card">The card edited.</param>
    [RelayCommand]
    private async Task EditAsync(SnippetCardViewModel? card)
    {
        // The card may outlive its snippet. If the snippet was removed since the list was drawn,
        // nothing opens.
        if (card is null || Library.Find(card.Id) is not { } snippet)
        {
            return;
        }

        var editor = new SnippetEditorViewModel(Library, _logger, snippet);
        if (await _runner.Prompts.EditSnippetAsync(editor, default))
        {
            Report(new SnippetActionOutcome(true, Localized.Format("Saved \"{0}\".", editor.Name?.Trim())));
        }
    }

    /// <summary>Copies a card's snippet.</summary>
    /// <param name="card">The card duplicated.</param>
    [RelayCommand]
    private Task DuplicateAsync(SnippetCardViewModel? card)
        => Attempt(card, async snippet =>
        {
            // DuplicateAsync returns null when the snippet vanished between the lookup and the
            // copy.
            Snippet? copy = await Library.DuplicateAsync(snippet.Id);
            return copy is null
                ? new SnippetActionOutcome(false, Localized.Of("That snippet no longer exists."))
                : new SnippetActionOutcome(true, Localized.Format("Duplicated as \"{0}\".", copy.Name));
        });

    /// <summary>Deletes a card's snippet, once the user has said yes.</summary>
    /// <param name="card">The card deleted.</param>
    [RelayCommand]
    private async Task DeleteAsync(SnippetCardViewModel? card)
    {
        if (card is null)
        {
            return;
        }

        // The prompt uses the card's name, since the snippet is looked up only after the user
        // agrees. If it is gone by then, Attempt reports it.
        bool confirmed = await _runner.Prompts.ConfirmSnippetDeleteAsync(card.Name, default);
        if (!confirmed)
        {
            return;
        }

        await Attempt(card, async snippet =>
        {
            await Library.DeleteAsync(snippet.Id);
            return new SnippetActionOutcome(true, Localized.Format("Deleted \"{0}\".", snippet.Name));
        });
    }

    /// <summary>Copies a card's snippet to the clipboard.</summary>
    /// <param name="card">The card copied.</param>
    [RelayCommand]
    private Task CopyAsync(SnippetCardViewModel? card)
        => Attempt(card, snippet => _runner.CopyAsync(snippet));

    /// <summary>Files a snippet under a package, or on its own.</summary>
    /// <param name="card">The card filed.</param>
    /// <param name="packageId">The package chosen, or <see langword="null" /> for none.</param>
    /// <returns>A task that completes once the move has been attempted.</returns>
    public Task MoveAsync(SnippetCardViewModel? card, Guid? packageId)
        => Attempt(card, async snippet =>
        {
            Snippet? moved = await Library.MoveAsync(snippet.Id, packageId);
            // The package name is looked up after the move. A null packageId finds no package and
            // reads as moved out of its package.
            string? package = Library.FindPackage(packageId)?.Name;
            return moved is null
                ? new SnippetActionOutcome(false, Localized.Of("That snippet no longer exists."))
                : package is null
                    ? new SnippetActionOutcome(true, Localized.Format("Moved \"{0}\" out of its package.", snippet.Name))
                    : new SnippetActionOutcome(true, Localized.Format("Moved \"{0}\" to {1}.", snippet.Name, package));
        });

    /// <summary>Asks for a name, then creates the package.</summary>
    [RelayCommand]
    private async Task NewPackageAsync()
    {
        // No package is excluded from the name check, because a new package has no name of its own
        // to clash with.
        string? name = await _runner.Prompts.AskForPackageNameAsync(
            PackageNameRequest(Localized.Of("New package"), Localized.Of("Create"), string.Empty, except: null));
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        try
        {
            SnippetPackage package = await Library.CreatePackageAsync(name);
            // The new package is selected at once. The count of 0 is only a placeholder that
            // RebuildScopes replaces. If the library did not list the package yet, Rebuild would
            // fall back to every snippet.
            _selectedScope = new SnippetScope(
                SnippetScopeKind.Package, package.Id, package.Name, count: 0, isSelected: true);
            Rebuild();
            Report(new SnippetActionOutcome(true, Localized.Format("Created the package \"{0}\".", package.Name)));
        }
        catch (Exception error)
        {
            _logger.LogError(error, "A snippet package could not be created");
            Report(new SnippetActionOutcome(false, Localized.Of("Allalin could not create that package. Try again.")));
        }
    }

    /// <summary>Asks for a new name for a package, then renames it.</summary>
    /// <param name="scope">The package renamed.</param>
    [RelayCommand]
    private async Task RenamePackageAsync(SnippetScope? scope)
    {
        if (scope?.PackageId is not { } packageId)
        {
            return;
        }

        string? name = await _runner.Prompts.AskForPackageNameAsync(
            PackageNameRequest(Localized.Of("Rename package"), Localized.Of("Rename"), scope.Name, packageId));
        // A name that trims to the current one is not a rename, so nothing is saved or reported.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == scope.Name)
        {
            return;
        }

        try
        {
            // The raw name is passed on. Trimming is left to the library, and the message uses the
            // name it returns.
            SnippetPackage? renamed = await Library.RenamePackageAsync(packageId, name);
            Report(renamed is null
                ? new SnippetActionOutcome(false, Localized.Of("That package no longer exists."))
                : new SnippetActionOutcome(true, Localized.Format("Renamed the package to \"{0}\".", renamed.Name)));
        }
        catch (Exception error)
        {
            _logger.LogError(error, "A snippet package could not be renamed");
            Report(new SnippetActionOutcome(false, Localized.Of("Allalin could not rename that package. Try again.")));
        }
    }

    /// <summary>Deletes a package, once the user has said yes.</summary>
    /// <param name="scope">The package deleted.</param>
    [RelayCommand]
    private async Task DeletePackageAsync(SnippetScope? scope)
    {
        if (scope?.PackageId is not { } packageId)
        {
            return;
        }

        // Snippets are counted before asking, so the dialog can say how many are in the package.
        int count = Library.Snippets.Count(snippet => snippet.PackageId == packageId);
        bool confirmed = await _runner.Prompts.ConfirmPackageDeleteAsync(scope.Name, count, default);
        if (!confirmed)
        {
            return;
        }

        try
        {
            await Library.DeletePackageAsync(packageId);
            // Only the selected package needs the scope reset here. Rebuild would also fall back
            // once the library's change arrives, but this resets the page right away.
            if (_selectedScope.PackageId == packageId)
            {
                _selectedScope = new SnippetScope(
                    SnippetScopeKind.All, packageId: null, AllSnippetsText, count: 0, isSelected: true);
                Rebuild();
            }

            // scope.Name is used because the package no longer exists to be looked up.
            Report(new SnippetActionOutcome(true, Localized.Format("Deleted the package \"{0}\".", scope.Name)));
        }
        catch (Exception error)
        {
            _logger.LogError(error, "A snippet package could not be deleted");
            Report(new SnippetActionOutcome(false, Localized.Of("Allalin could not delete that package. Try again.")));
        }
    }

    /// <summary>Gets the terminal tabs a card's snippet can be sent to right now.</summary>
    /// <returns>The tabs.</returns>
    public IReadOnlyList<SnippetTarget> Targets() => _targets();

    /// <summary>
    /// Gets the dialog a card's context menu opens to choose a terminal and say what to
    /// do with the snippet.
    /// </summary>
    /// <param name="card">The card run.</param>
    /// <param name="pasteOnly">
    /// <see langword="true" /> to type the snippet into a terminal without pressing
    /// Enter.
    /// </param>
    /// <returns>
    /// The dialog box; <see langword="null" /> if the snippet was removed while the
    /// menu was open.
    /// </returns>
    public RunSnippetViewModel? RunDialogFor(SnippetCardViewModel card, bool pasteOnly = false)
    {
        Snippet? snippet = Library.Find(card.Id);
        return snippet is null
            ? null
            : new RunSnippetViewModel(snippet, _runner, _targets(), _delivered, _logger, _activity)
            {
                ExecuteMode = !pasteOnly
            };
    }

    /// <summary>
    /// Opens the dialog that chooses a terminal and runs a card's snippet, or pastes it.
    /// </summary>
    /// <param name="card">The card run.</param>
    [RelayCommand]
    private Task RunAsync(SnippetCardViewModel? card) => OpenRunDialogAsync(card, pasteOnly: false);

    Task ISnippetCardActions.RunAsync(SnippetCardViewModel card, bool pasteOnly) =>
        OpenRunDialogAsync(card, pasteOnly);

    Task ISnippetCardActions.CopyAsync(SnippetCardViewModel card) => CopyAsync(card);

    Task ISnippetCardActions.EditAsync(SnippetCardViewModel card) => EditAsync(card);

    Task ISnippetCardActions.DuplicateAsync(SnippetCardViewModel card) => DuplicateAsync(card);

    Task ISnippetCardActions.DeleteAsync(SnippetCardViewModel card) => DeleteAsync(card);

    /// <summary>Asks each time the snippet runs, or simply runs it.</summary>
    /// <param name="card">The card changed.</param>
    /// <returns>A task that completes once the change has been attempted.</returns>
    public Task ToggleAlwaysAskAsync(SnippetCardViewModel? card)
        => Attempt(card, async snippet =>
        {
            // This flips AlwaysConfirm and rewrites every other field as it was, because an edit
            // takes the whole draft.
            bool asks = !snippet.AlwaysConfirm;
            Snippet? edited = await Library.EditAsync(
                snippet.Id,
                new SnippetDraft(
                    snippet.Name, snippet.Command, snippet.Description, snippet.Category,
                    snippet.Tags, snippet.PackageId, asks));
            return edited is null
                ? new SnippetActionOutcome(false, Localized.Of("That snippet no longer exists."))
                : asks
                    ? new SnippetActionOutcome(true, Localized.Format("\"{0}\" will always ask before it runs.", snippet.Name))
                    : SnippetSafety.LooksDestructive(snippet.Command)
                        ? new SnippetActionOutcome(true, Localized.Format("\"{0}\" still asks before it runs, because its command looks destructive.", snippet.Name))
                        : new SnippetActionOutcome(true, Localized.Format("\"{0}\" now runs without asking.", snippet.Name));
        });

    private async Task OpenRunDialogAsync(SnippetCardViewModel? card, bool pasteOnly)
    {
        if (card is null)
        {
            return;
        }

        RunSnippetViewModel? dialog = RunDialogFor(card, pasteOnly);
        if (dialog is null)
        {
            Report(new SnippetActionOutcome(false, Localized.Of("That snippet no longer exists.")));
            return;
        }

        // The dialog reports onto the terminal itself, so on success the page's line is cleared
        // rather than left showing an older outcome.
        bool sent = await _runner.Prompts.RunSnippetAsync(dialog, default);
        if (sent)
        {
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Sends a card's snippet to a terminal, reporting onto that terminal the way the
    /// panel of a live tab does.
    /// </summary>
    /// <param name="card">The card.</param>
    /// <param name="target">The terminal tab.</param>
    /// <param name="run">
    /// <see langword="true" /> to run it, <see langword="false" /> to type it.
    /// </param>
    /// <returns>A task that completes once it has been attempted.</returns>
    public async Task SendAsync(SnippetCardViewModel card, SnippetTarget target, bool run)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(target);

        Snippet? snippet = Library.Find(card.Id);
        if (snippet is null)
        {
            Report(new SnippetActionOutcome(false, Localized.Of("That snippet no longer exists.")));
            return;
        }

        TerminalTabViewModel? tab;
        try
        {
            // A failure to open the terminal is treated the same as a null tab: logged, reported,
            // and nothing sent.
            tab = await target.Open(CancellationToken.None);
        }
        catch (Exception error)
        {
            _logger.LogError(error, "A terminal for a snippet could not be opened");
            tab = null;
        }

        if (tab is null)
        {
            Report(new SnippetActionOutcome(
                false, Localized.Format("{0} could not be opened, so nothing was sent.", target.Label)));
            return;
        }

        SnippetActionOutcome outcome;
        try
        {
            // run types the command and presses Enter; otherwise it is only typed.
            outcome = run
                ? await _runner.RunAsync(snippet, tab)
                : await _runner.PasteAsync(snippet, tab);
        }
        catch (Exception error)
        {
            _logger.LogError(error, "A snippet could not be sent to a terminal");
            outcome = new SnippetActionOutcome(false, Localized.Of("Allalin could not send that snippet. Try again."));
        }

        // The outcome shows both on this page and on the terminal the snippet went to.
        Report(outcome);
        _delivered(tab, outcome, true);
    }

    /// <summary>
    /// Detaches this page from the library's events, so it stops reacting to changes.
    /// </summary>
    public void Dispose()
    {
        // Dispose can be called more than once. Only the first call unhooks.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _runner.Library.Changed -= OnLibraryChanged;
        StopRedrawingWhenTheLanguageChanges();
    }

    /// <summary>Describes how a package gets its name — typed, or renamed.</summary>
    /// <param name="title">The dialog's title.</param>
    /// <param name="accept">The accept button's label.</param>
    /// <param name="initial">The name before the user starts.</param>
    /// <param name="except">
    /// The package renamed, so its own name never clashes with itself.
    /// </param>
    /// <returns>The request.</returns>
    private FileActionPromptRequest PackageNameRequest(string title, string accept, string initial, Guid? except) => new(
        title, Localized.Of("Package name"), accept, initial)
    {
        Validate = value =>
        {
            string name = value.Trim();
            if (name.Length == 0)
            {
                return Localized.Of("Give the package a name.");
            }

            // Control characters are refused, which keeps a name on one line. The 60 in the
            // message is the same limit as the check above.
            if (name.Length > 60 || name.Any(char.IsControl))
            {
                return Localized.Format("A package name can be at most {0} characters on one line.", 60);
            }

            // except leaves out the package being renamed, so keeping its own name in a different
            // case isn't a clash.
            return Library.IsPackageNameTaken(name, except)
                ? Localized.Format("There is already a package called \"{0}\".", name)
                : null;
        }
    };

    /// <summary>
    /// Gets the snippet a card is showing and carries out an action on it, reporting
    /// what happened.
    /// </summary>
    /// <param name="card">The card the action is for.</param>
    /// <param name="action">The action, given the card's snippet.</param>
    /// <returns>A task that completes once the action has been attempted.</returns>
    private async Task Attempt(
        SnippetCardViewModel? card,
        Func<Snippet, Task<SnippetActionOutcome>> action)
    {
        // A null card does nothing and reports nothing.
        if (card is null)
        {
            return;
        }

        // The snippet is fetched again by id because the card's copy may be stale or deleted.
        Snippet? snippet = Library.Find(card.Id);
        if (snippet is null)
        {
            Report(new SnippetActionOutcome(false, Localized.Of("That snippet no longer exists.")));
            return;
        }

        try
        {
            // Any exception from the action becomes a generic failure line instead of escaping to
            // the command.
            Report(await action(snippet));
        }
        catch (Exception error)
        {
            _logger.LogError(error, "A snippet action failed");
            Report(new SnippetActionOutcome(false, Localized.Of("Allalin could not change that snippet. Try again.")));
        }
    }

    /// <summary>Shows a command's outcome as the line above the list.</summary>
    /// <param name="outcome">The outcome to show.</param>
    private void Report(SnippetActionOutcome outcome)
    {
        // The error flag is set before the message, so a view reacting to the message already sees
        // the right style.
        StatusIsError = !outcome.Succeeded;
        StatusMessage = outcome.Message;
    }

    /// <summary>
    /// Handles the library announcing a change, from anywhere at all, on the
    /// dispatcher's thread.
    /// </summary>
    /// <param name="sender">Unused.</param>
    /// <param name="args">Unused.</param>
    private void OnLibraryChanged(object? sender, EventArgs args) => _dispatcher.Post(() =>
    {
        // A change posted just before Dispose can still arrive afterwards, so it is ignored then.
        if (!_disposed)
        {
            Rebuild();
        }
    });

    /// <summary>
    /// Re-reads every string the page works out from the library, because the library
    /// did not change: the language it is shown in did.
    /// </summary>
    protected override void RedrawForLanguage()
    {
        // The library did not change, but every localized string built in Rebuild must be built
        // again in the new language.
        base.RedrawForLanguage();
        Rebuild();
    }

    /// <summary>
    /// Rebuilds what the page shows from the library and the narrowing criteria — and
    /// drops any filter the library took away, such as the last tag on a snippet
    /// being deleted.
    /// </summary>
    private void Rebuild()
    {
        var snippets = Library.Snippets;
        var packages = Library.Packages;
        // ToDictionary throws on a repeated key, so package ids must be unique in the library.
        var packageNames = packages.ToDictionary(package => package.Id, package => package.Name);

        // A package can be deleted from anywhere, including a terminal's panel. If the selected
        // package is no longer in the library, fall back to every snippet, or no row would be
        // selected.
        if (_selectedScope.Kind == SnippetScopeKind.Package
            && (_selectedScope.PackageId is not { } selectedPackage || !packageNames.ContainsKey(selectedPackage)))
        {
            _selectedScope = new SnippetScope(
                SnippetScopeKind.All, packageId: null, AllSnippetsText, count: 0, isSelected: true);
        }

        var cards = snippets
            .Select(snippet => new SnippetCardViewModel(
                snippet, snippet.PackageId is { } id ? packageNames.GetValueOrDefault(id) : null, _clock, this, packages))
            .ToList();

        // Scopes are rebuilt before filtering, because RebuildScopes can change _selectedScope.
        // The filter below must see its final value.
        RebuildScopes(cards, packages);

        var inScope = cards
            .Where(card => _selectedScope.Kind switch
            {
                SnippetScopeKind.Unfiled => card.Snippet.PackageId is null || !card.HasPackage,
                SnippetScopeKind.Package => card.Snippet.PackageId == _selectedScope.PackageId,
                _ => true
            })
            .ToList();

        var groups = inScope
            .Where(card => card.HasCategory)
            .GroupBy(card => card.Category!, StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // If the selected category no longer has a snippet in this scope, drop it. Otherwise the
        // list would stay filtered by a category with no row to clear it.
        if (_selectedCategory is not null
            && !groups.Any(group => string.Equals(group.Key, _selectedCategory, StringComparison.CurrentCultureIgnoreCase)))
        {
            _selectedCategory = null;
        }

        // The first row is for every category. It counts every snippet in scope and is selected
        // when no category is.
        Replace(Categories, new[] { new SnippetCategoryFilter(category: null, inScope.Count, _selectedCategory is null) }
            .Concat(groups.Select(group => new SnippetCategoryFilter(
                group.First().Category,
                group.Count(),
                string.Equals(group.Key, _selectedCategory, StringComparison.CurrentCultureIgnoreCase))))
            .ToList());

        // Tags are made distinct with the same comparer as _selectedTags, so a tag in two casings
        // gives one chip. That chip still toggles the selection.
        var knownTags = cards
            .SelectMany(card => card.Snippet.Tags)
            .Distinct(ConnectionTags.Comparer)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Drop selected tags that no snippet carries any more, such as the last tagged snippet
        // being deleted. Otherwise they would filter out everything with no chip left to untoggle.
        // The set's own comparer decides the match.
        _selectedTags.IntersectWith(knownTags);
        Replace(TagFilters, knownTags.Select(tag => new SnippetTagFilter(tag, _selectedTags.Contains(tag))).ToList());

        // The search is split on spaces into terms. An empty or whitespace-only search gives no
        // terms.
        string[] terms = (SearchText ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var visible = inScope
            .Where(card => _selectedCategory is null || string.Equals(card.Category, _selectedCategory, StringComparison.CurrentCultureIgnoreCase))
            .Where(card => _selectedTags.All(tag => card.Snippet.Tags.Contains(tag, ConnectionTags.Comparer)))
            .Where(card => card.Matches(terms));

        Replace(VisibleSnippets, Sort(visible).ToList());

        // These properties are all derived from the library and the filters, and none has its own
        // setter. Each Rebuild has to announce them so the bindings re-read them.
        OnPropertyChanged(nameof(SelectedScope));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(HasSnippets));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasNoMatch));
        OnPropertyChanged(nameof(HasTagFilters));
        OnPropertyChanged(nameof(IsFilteringByTags));
        OnPropertyChanged(nameof(IsFiltered));
        OnPropertyChanged(nameof(SnippetCountText));
        OnPropertyChanged(nameof(PackageCountText));
        // Run counts are summed as long, so many large counts can't overflow an int total.
        OnPropertyChanged(nameof(TotalRunsText));
        OnPropertyChanged(nameof(AskFirstCountText));
        OnPropertyChanged(nameof(ShowingText));
    }

    /// <summary>
    /// Rebuilds the packages list and its rows that show every snippet, or only the
    /// snippets with no package.
    /// </summary>
    /// <param name="cards">Every snippet the page shows, in its own right.</param>
    /// <param name="packages">Every package there is.</param>
    private void RebuildScopes(
        IReadOnlyList<SnippetCardViewModel> cards,
        IReadOnlyList<SnippetPackage> packages)
    {
        var scopes = new List<SnippetScope>
        {
            new(SnippetScopeKind.All, packageId: null, AllSnippetsText, cards.Count, _selectedScope.Kind == SnippetScopeKind.All)
        };
        scopes.AddRange(packages.OrderBy(package => package.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(package => new SnippetScope(
                SnippetScopeKind.Package,
                package.Id,
                package.Name,
                cards.Count(card => card.Snippet.PackageId == package.Id),
                _selectedScope.Kind == SnippetScopeKind.Package && _selectedScope.PackageId == package.Id)));

        int unfiled = cards.Count(card => !card.HasPackage);
        // The "Not in a package" row appears only when there are packages and either an unfiled
        // snippet or that row is selected. If the row is selected, it stays even at a count of 0,
        // so the selection doesn't jump. With no packages the row would just repeat "All
        // snippets".
        if (packages.Count > 0 && (unfiled > 0 || _selectedScope.Kind == SnippetScopeKind.Unfiled))
        {
            scopes.Add(new SnippetScope(
                SnippetScopeKind.Unfiled, packageId: null, UnfiledText, unfiled, _selectedScope.Kind == SnippetScopeKind.Unfiled));
        }
        else if (_selectedScope.Kind == SnippetScopeKind.Unfiled)
        {
            // With no packages the Unfiled scope has no row left, so the All row takes over as the
            // selected one.
            scopes[0] = new SnippetScope(SnippetScopeKind.All, packageId: null, AllSnippetsText, cards.Count, isSelected: true);
        }

        // Exactly one row is selected at this point, so First never throws. The All row is
        // selected for the All kind. A Package row is selected only when its id matches, and
        // Rebuild has already dropped an unknown package. An Unfiled scope either gets its own row
        // or the All row is swapped in for it.
        _selectedScope = scopes.First(scope => scope.IsSelected);
        Replace(Scopes, scopes);
    }

    /// <summary>
    /// Puts the snippets in the order the chosen sort names.
    /// </summary>
    /// <param name="cards">The snippets in no particular order.</param>
    /// <returns>The snippets in order.</returns>
    private IEnumerable<SnippetCardViewModel> Sort(IEnumerable<SnippetCardViewModel> cards) => (SelectedSort?.Sort ?? SnippetSort.LastUsed) switch
    {
        SnippetSort.MostUsed => cards.OrderByDescending(card => card.Snippet.RunCount).ThenBy(card => card.Name, StringComparer.CurrentCultureIgnoreCase),
        SnippetSort.Name => cards.OrderBy(card => card.Name, StringComparer.CurrentCultureIgnoreCase),
        SnippetSort.Newest => cards.OrderByDescending(card => card.Snippet.CreatedAtUtcTicks),
        _ => cards.OrderByDescending(card => card.Snippet.LastUsedAtUtcTicks ?? long.MinValue).ThenByDescending(card => card.Snippet.UpdatedAtUtcTicks)
    };

    /// <summary>Puts a collection's items in the order the list gives them.</summary>
    /// <typeparam name="T">The item type.</typeparam>
    /// <param name="target">The collection bound to the screen.</param>
    /// <param name="items">The items it should hold, in order.</param>
    private static void Replace<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
    {
        // The collection is cleared and refilled on every rebuild. Any item object a view holds on
        // to is replaced by a new one each time.
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Every keystroke in the search box rebuilds the whole page.
    /// </summary>
    partial void OnSearchTextChanged(string? value) => Rebuild();

    partial void OnSelectedSortChanged(SnippetSortChoice? value) => Rebuild();
}
