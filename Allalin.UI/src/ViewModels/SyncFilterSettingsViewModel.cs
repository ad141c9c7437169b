using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.Core.Paths;
using Allalin.Data;
using Allalin.UI.Localization;
using Microsoft.Extensions.Logging;
using static Allalin.UI.Localization.Localized;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The pane where the patterns one connection's sync leaves out are set (M052). Editing
/// what is synced must be somewhere other than the transfer list of that connection,
/// which shows only the connections that already have transfers, and the account
/// settings are for what a connection is rather than for how its data moves.
///
/// Every connection has its own filters: two of them may sync the same provider to the
/// same place on behalf of different pairs, and an exclusion that is right for one can
/// be wrong for the other. The connection picker shows the workspace with each
/// connection whenever the database holds more than one workspace, and the selected
/// connection's filters are read from the database.
///
/// Nothing here touches a provider; the patterns are read when the next sync of the
/// selected connection starts. Saving validates and rewrites the whole settings value
/// in one repository call.
/// </summary>
public partial class SyncFilterSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly ConnectionRepository _connections;
    private readonly ILogger<SyncFilterSettingsViewModel> _logger;
    private readonly Task _loading;
    private bool _disposed;

    public SyncFilterSettingsViewModel(ConnectionRepository connections, ILogger<SyncFilterSettingsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(logger);

        _connections = connections;
        _logger = logger;
        UseBuiltInExclusions = true;

        // The row order sets the defaults: index 0 of each list is what the page starts with and
        // what unmatched stored values fall back to.
        DeletionChoices =
        [
            new SyncRuleChoice(SyncDeletionPolicy.BothWays, () => DeleteBothWaysLabel),
            new SyncRuleChoice(SyncDeletionPolicy.ToRemoteOnly, () => DeleteToRemoteLabel),
            new SyncRuleChoice(SyncDeletionPolicy.ToLocalOnly, () => DeleteToLocalLabel),
            new SyncRuleChoice(SyncDeletionPolicy.Never, () => DeleteNeverLabel)
        ];
        ConflictChoices =
        [
            new SyncRuleChoice(SyncConflictPolicy.Ask, () => ConflictAskLabel),
            new SyncRuleChoice(SyncConflictPolicy.KeepBoth, () => ConflictKeepBothLabel),
            new SyncRuleChoice(SyncConflictPolicy.KeepNewer, () => ConflictKeepNewerLabel),
            new SyncRuleChoice(SyncConflictPolicy.KeepLocal, () => ConflictKeepLocalLabel),
            new SyncRuleChoice(SyncConflictPolicy.KeepRemote, () => ConflictKeepRemoteLabel)
        ];
        SelectedDeletion = DeletionChoices[0];
        SelectedConflict = ConflictChoices[0];
        DetectRenames = true;

        // Subscribing here is paired with the unsubscribe in Dispose; the connection list is
        // loaded in the background and not awaited, so the constructor returns at once.
        RedrawWhenTheLanguageChanges();
        _loading = LoadConnectionsAsync();
    }

    /// <summary>
    /// The page texts are resolved again when the language changes (M074), and the
    /// rule rows' own captions through theirs.
    /// </summary>
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();

        // The rule rows hold captions as delegates, so they must be asked to re-resolve them;
        // base.RedrawForLanguage does not reach them.
        foreach (var choice in DeletionChoices.Concat(ConflictChoices))
        {
            choice.RefreshLocalizedText();
        }
    }

    // The page texts - and the ones the remote-deletion and conflict rows carry around
    // themselves (SyncRuleChoice) - resolved through Localized, so a
    // language change is followed by redrawing the page (M074).
    public string HeadingText => Heading;
    public string ExplanationText => Explanation;
    public string ConnectionText => ConnectionLabel;
    public string NoConnectionsText => NoConnectionsNotice;
    public string BuiltInText => BuiltInLabel;
    // The common files are the same for every language; only the lead-in is translated.
    public string BuiltInHint => BuiltInHintPrefix + " " + string.Join(", ", SyncFilter.BuiltInExclusions);
    public string ExcludeText => ExcludeLabel;
    public string IncludeText => IncludeLabel;
    public string PatternHintText => PatternHint;
    public string SaveText => SaveLabel;
    public string RulesHeadingText => RulesHeading;
    public string DeletionsText => DeletionsLabel;
    public string DetectRenamesText => DetectRenamesLabel;
    public string ConflictsText => ConflictsLabel;
    public string ConflictHintText => ConflictHint;

    public static string Heading => Of("Sync filters");

    public static string Explanation => Of("Choose what each connection's sync leaves out. A file left out is never uploaded, downloaded or deleted by sync, on either side.");

    public static string ConnectionLabel => Of("Connection");

    public static string NoConnectionsNotice => Of("There are no connections yet, so there is nothing to set filters for.");

    public static string BuiltInLabel => Of("Leave out common unwanted files");

    public static string BuiltInHintPrefix => Of("Leaves out:");

    public static string ExcludeLabel => Of("Leave out (one pattern per line)");

    public static string IncludeLabel => Of("Sync only (one pattern per line, leave empty to sync everything else)");

    public static string PatternHint => Of("* matches within a name, ** matches across folders, and ? matches one character. A pattern with no / matches a name at any depth; end it with / to match folders only. Case is ignored. Lines starting with # are ignored.");

    public static string SaveLabel => Of("Save filters");

    public static string RulesHeading => Of("Deletions, renames and conflicts");

    public static string DeletionsLabel => Of("When a file is deleted on one side");

    public static string DeleteBothWaysLabel => Of("Delete it on the other side too");

    public static string DeleteToRemoteLabel => Of("Delete it on the remote only when it is deleted on this computer");

    public static string DeleteToLocalLabel => Of("Delete it on this computer only when it is deleted on the remote");

    public static string DeleteNeverLabel => Of("Never delete it on the other side; ask me instead");

    public static string DetectRenamesLabel => Of("Follow a file renamed or moved on one side instead of deleting and copying it again");

    public static string ConflictsLabel => Of("When a file changed on both sides");

    public static string ConflictAskLabel => Of("Ask me");

    public static string ConflictKeepBothLabel => Of("Keep both copies");

    public static string ConflictKeepNewerLabel => Of("Keep the newer copy");

    public static string ConflictKeepLocalLabel => Of("Keep this computer's copy");

    public static string ConflictKeepRemoteLabel => Of("Keep the remote copy");

    public static string ConflictHint => Of("A file Allalin cannot judge, or one whose copies are about equally new, is still put to you.");

    // The status and problem texts the page shows.
    public static string SavedText => Of("The filters are saved and apply from the next sync of this connection.");

    public static string SaveFailureText => Of("Allalin could not save these filters. Nothing was changed.");

    public static string LoadFailureText => Of("Allalin could not read the connections, so filters cannot be changed right now.");

    public static string ConnectionGoneText => Of("That connection is no longer in Allalin.");

    public static string StoredUnreadableText => Of("The filters saved for this connection cannot be read, so its sync is paused. Saving new filters here fixes it.");

    public static string TooManyText => Format("At most {0} patterns can be given in one list.", 200);

    public static string BadLineText(int line, string list, string pattern) =>
        Format("Line {0} of \"{1}\" cannot be used: \"{2}\". Check for an unclosed \"[\", a \"..\" folder name or a control character.", line, list, pattern);

    public IReadOnlyList<SyncFilterConnectionChoice> Connections { get; private set; } = Array.Empty<SyncFilterConnectionChoice>();

    /// <summary>
    /// How a deletion on one side and a file changed on both sides are handled for this
    /// connection. Loaded with the patterns when the connection is opened and written
    /// with them by Save.
    /// </summary>
    public IReadOnlyList<SyncRuleChoice> DeletionChoices { get; }

    public IReadOnlyList<SyncRuleChoice> ConflictChoices { get; }

    [ObservableProperty]
    public partial SyncRuleChoice? SelectedDeletion { get; set; }

    [ObservableProperty]
    public partial SyncRuleChoice? SelectedConflict { get; set; }

    [ObservableProperty]
    public partial bool DetectRenames { get; set; }

    public bool HasConnections => Connections.Count > 0;

    // The loading-or-failed messages around the empty list are exclusive.
    public bool ShowsNoConnections => !IsLoading && !HasConnections && LoadFailureMessage is null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsNoConnections))]
    public partial bool IsLoading { get; private set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsNoConnections))]
    public partial string? LoadFailureMessage { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial SyncFilterConnectionChoice? SelectedConnection { get; set; }

    public bool HasSelection => SelectedConnection is not null;

    /// <summary>
    /// Whether the common files from <see cref="SyncFilter.BuiltInExclusions"/> are
    /// left out too.
    /// </summary>
    [ObservableProperty]
    public partial bool UseBuiltInExclusions { get; set; }

    [ObservableProperty]
    public partial string? ExcludePatterns { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? IncludePatterns { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? ProblemMessage { get; private set; }

    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial bool IsBusy { get; private set; }

    /// <summary>For the tests: the connections are listed in the background from the constructor.</summary>
    internal Task LoadInFlight => _loading;

    /// <summary>For the tests: the chosen connection's filters are read in the background on selection.</summary>
    internal Task SelectionInFlight { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Save is blocked while a load or a save runs and when nothing is selected; both properties
    /// notify SaveCommand.
    /// </summary>
    private bool CanSave => SelectedConnection is not null && !IsBusy;

    partial void OnSelectedConnectionChanged(SyncFilterConnectionChoice? value)
    {
        ProblemMessage = null;
        StatusMessage = null;
        // The task is kept so tests can await it; a null selection clears the messages but leaves
        // the boxes as they were, since nothing is read.
        SelectionInFlight = value is null ? Task.CompletedTask : ShowFiltersOfAsync(value);
    }

    private async Task LoadConnectionsAsync()
    {
        try
        {
            IReadOnlyList<ConnectionSummary> connections;
            try
            {
                connections = await _connections.ListConnectionsAsync();

                // A database can hold more than one workspace (M009), and every workspace
                // has its own connections with their own filters: the name alone does not
                // tell two rows apart.
                var showWorkspace = connections.Select(connection => connection.WorkspaceId).Distinct().Count() > 1;
                Connections = connections
                    .Select(connection => new SyncFilterConnectionChoice(
                        connection.Id,
                        ConnectionName.LabelFor(connection.Name, connection.ProviderType, connection.RootPath),
                        showWorkspace ? connection.WorkspaceName : null))
                    .ToList();
                OnPropertyChanged(nameof(Connections));
                OnPropertyChanged(nameof(HasConnections));
                // Selecting the first row here triggers OnSelectedConnectionChanged, which starts
                // reading that connection's filters; an empty list leaves the selection null and
                // Save disabled.
                SelectedConnection = Connections.FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "The connections could not be listed for the sync filter settings");
                LoadFailureMessage = LoadFailureText;
                return;
            }
        }
        finally
        {
            // IsLoading is cleared on success, failure and the early return alike, so
            // ShowsNoConnections can become true only once loading is over.
            IsLoading = false;
        }
    }

    /// <summary>
    /// The filters of the connection are read from the database every time it is
    /// selected rather than kept from the first listing. A connection whose terms are
    /// unreadable shows the defaults with the problem said - saving new filters fixes
    /// them.
    /// </summary>
    private async Task ShowFiltersOfAsync(SyncFilterConnectionChoice choice)
    {
        // IsBusy disables Save while the stored filters load, so the boxes cannot be saved
        // half-filled with the previous connection's values.
        IsBusy = true;
        try
        {
            var current = await _connections.FindConnectionAsync(choice.Id);
            // The read is awaited, so the user may have picked another connection meanwhile;
            // without this check a slow read would overwrite the newer connection's boxes with
            // stale filters.
            if (!ReferenceEquals(SelectedConnection, choice))
            {
                // Another connection was chosen while this one's terms were being read.
                return;
            }

            if (current is null)
            {
                // A connection removed since the listing shows the defaults, so no earlier
                // connection's patterns remain on screen under its name.
                ProblemMessage = ConnectionGoneText;
                Show(SyncFilterSettings.Default);
                return;
            }

            if (current.TryReadSyncFilters(out var stored, out _))
            {
                Show(stored);
            }
            else
            {
                ProblemMessage = StoredUnreadableText;
                Show(SyncFilterSettings.Default);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The sync filters of connection {ConnectionId} could not be read", choice.Id);
            // On a read failure the boxes keep whatever the previous connection showed; Save stays
            // possible afterwards and would write those values to this connection.
            ProblemMessage = LoadFailureText;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Show(SyncFilterSettings settings)
    {
        UseBuiltInExclusions = settings.UseBuiltInExclusions;
        // Patterns are joined with the platform newline; TryCheckLines splits either form back
        // into the same list.
        ExcludePatterns = string.Join(Environment.NewLine, settings.Exclude);
        IncludePatterns = string.Join(Environment.NewLine, settings.Include);
        // A stored policy no row matches falls back to the first row instead of leaving the picker
        // empty.
        SelectedDeletion = DeletionChoices.FirstOrDefault(choice => Equals(choice.Value, settings.Deletions)) ?? DeletionChoices[0];
        SelectedConflict = ConflictChoices.FirstOrDefault(choice => Equals(choice.Value, settings.Conflicts)) ?? ConflictChoices[0];
        DetectRenames = settings.DetectRenames;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        var choice = SelectedConnection;
        if (choice is null)
        {
            return;
        }

        // The status of the previous save is superseded by a new attempt (M041).
        ProblemMessage = null;
        StatusMessage = null;

        // TryRead sets ProblemMessage itself, so a failed read returns here with its message
        // already shown and nothing is written.
        if (!TryRead(out var settings))
        {
            return;
        }

        IsBusy = true;
        try
        {
            var updated = await _connections.UpdateSyncFiltersAsync(choice.Id, settings, cancellationToken);
            // A null result means the connection no longer exists and no row was written.
            if (updated is null)
            {
                // Deleted by another window since it was loaded: nothing was written.
                ProblemMessage = ConnectionGoneText;
                return;
            }

            StatusMessage = SavedText;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the command sees it as cancelled instead of reporting a
            // failed save; the finally still clears IsBusy.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The sync filters of connection {ConnectionId} could not be saved", choice.Id);
            ProblemMessage = SaveFailureText;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reads the two pattern boxes and the rule choices into the settings to write,
    /// naming the box a pattern that will not compile belongs to so the whole list is
    /// edited instead of having one line silently ignored. Blank lines and comments are
    /// not patterns and are not written back.
    /// </summary>
    private bool TryRead(out SyncFilterSettings? settings)
    {
        settings = null;

        // The exclude box is checked first and stops at its first bad line, so only one problem is
        // reported per attempt and the include box is not examined until the exclude box passes.
        if (!TryCheckLines(ExcludePatterns, ExcludeLabel, out var exclude) || !TryCheckLines(IncludePatterns, IncludeLabel, out var include))
        {
            return false;
        }

        // The limit of 200 counts patterns after blank lines and # comments are dropped, so 250
        // lines of which 60 are blank still pass. It must match the number in TooManyText.
        if (exclude.Count > 200 || include.Count > 200)
        {
            ProblemMessage = TooManyText;
            return false;
        }

        // Reaching here means every line passed SyncGlob, so a refusal is given the general save
        // failure text rather than a line-specific one.
        if (!SyncFilterSettings.TryCreate(exclude, include, UseBuiltInExclusions, out var built, out _))
        {
            ProblemMessage = SaveFailureText;
            return false;
        }

        // A null selection falls back to the same defaults the constructor picks: deletions both
        // ways and asking on conflict.
        settings = built.WithBehaviour(
            SelectedDeletion?.Value is SyncDeletionPolicy deletions ? deletions : SyncDeletionPolicy.BothWays,
            SelectedConflict?.Value is SyncConflictPolicy conflicts ? conflicts : SyncConflictPolicy.Ask,
            DetectRenames);
        return true;
    }

    private bool TryCheckLines(string? text, string listName, out List<string> patterns)
    {
        patterns = new List<string>();
        // CRLF is folded to LF before splitting, so the text works whichever newline the text box
        // used; a lone CR stays inside a line.
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            // Each line is trimmed, so leading and trailing spaces never reach a pattern and an
            // indented # still counts as a comment.
            var pattern = lines[index].Trim();
            if (pattern.Length == 0 || pattern.StartsWith('#'))
            {
                continue;
            }

            if (SyncGlob.DescribeProblem(pattern) is not null)
            {
                // Headed by the list, so the user knows which box holds the line.
                ProblemMessage = BadLineText(index + 1, listName, pattern);
                return false;
            }

            patterns.Add(pattern);
        }

        return true;
    }

    // The page is kept alive by the window, so its handlers must not outlive it.
    public void Dispose()
    {
        // Dispose may be called more than once; the guard unsubscribes from language changes only
        // once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopRedrawingWhenTheLanguageChanges();
    }
}
