using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Security;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Backs the settings tab that brings connections into Allalin from a file that was exported from
/// another copy of Allalin, or from this one.
/// </summary>
/// <remarks>
/// <para>
/// The tab owns only the presentation of an import: which phase it is in, what it reports, what
/// it refuses and why. Choosing the file is <see cref="ConnectionImportPrompts"/>'s business,
/// checking it is <see cref="ConnectionImportFormat"/>'s and copying the connections is
/// <see cref="ConnectionImporter"/>'s.
/// </para>
/// <para>
/// Reloading the host's list of connections is the host's, and <c>connectionsChanged</c> asks
/// for it here once an import has changed anything.
/// </para>
/// </remarks>
public sealed partial class ConnectionImportSettingsViewModel : ViewModelBase, IDisposable
{
    /// <summary>The greatest number of skipped entries whose own reason is listed on screen.</summary>
    /// <remarks>
    /// The screen lists the first few reasons rather than growing with the file. Every skipped
    /// entry is still counted in the status text.
    /// </remarks>
    public const int MostReasonsListed = 20;

    private readonly ConnectionImporter _importer;
    private readonly ConnectionImportPrompts _prompts;
    private readonly ILogger<ConnectionImportSettingsViewModel> _logger;
    private readonly Action? _connectionsChanged;

    // The description behind the message bound to each property, kept so a language change
    // redraws the message in the new language.
    private Func<string>? _describeStatus;
    private Func<string>? _describeFailure;

    private bool _disposed;

    /// <summary>Creates the view model over the operations it drives.</summary>
    /// <param name="importer">The copier.</param>
    /// <param name="prompts">How the tab puts a question to the person.</param>
    /// <param name="logger">Where the technical reason of a failure goes.</param>
    /// <param name="connectionsChanged">
    /// Raised when an import changed anything, so the host can reload its list. Optional, so the
    /// tab can be embedded without a reload.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="importer"/>, <paramref name="prompts"/> or <paramref name="logger"/> is
    /// <see langword="null"/>.
    /// </exception>
    public ConnectionImportSettingsViewModel(
        ConnectionImporter importer,
        ConnectionImportPrompts prompts,
        ILogger<ConnectionImportSettingsViewModel> logger,
        Action? connectionsChanged = null)
    {
        ArgumentNullException.ThrowIfNull(importer);
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(logger);
        _importer = importer;
        _prompts = prompts;
        _logger = logger;
        _connectionsChanged = connectionsChanged;

        // The bound texts are redrawn when the language changes.
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>The localized heading of the tab.</summary>
    public static string Heading =>
        Localized.Of("Add connections from a file exported by Allalin, on this computer or another one.");

    /// <summary>The localized title of the tab.</summary>
    public static string Title => Localized.Of("Import connections");

    /// <summary>The localized label of the import button.</summary>
    public static string ImportLabel => Localized.Of("Import connections...");

    /// <summary>The localized text shown while an import is running.</summary>
    public static string ImportingNotice => Localized.Of("Importing your connections...");

    /// <summary>The localized text for an import that was cancelled before anything was kept.</summary>
    public static string CancelledText => Localized.Of("Import cancelled. Nothing was added.");

    /// <summary>The localized text for an import that added nothing.</summary>
    public static string NothingNewText => Localized.Of("No new connections were imported.");

    /// <summary>The localized reminder that credentials are not imported.</summary>
    public static string CredentialsNotice =>
        Localized.Of("Passwords, keys and other credentials are never taken from the file, so enter them before you use the imported connections.");

    /// <summary>The localized text for a file that is not a connections file.</summary>
    public static string NotAConnectionsFileText =>
        Localized.Of("That file is not a Allalin connections file, so nothing was imported.");

    /// <summary>The localized text for a file whose format version cannot be read.</summary>
    public static string UnsupportedVersionText =>
        Localized.Of("That file's format version is not one Allalin can read, so nothing was imported.");

    /// <summary>The localized text for a file that is too large.</summary>
    public static string TooLargeText =>
        Localized.Of("That file is too large to be a Allalin connections file, so nothing was imported.");

    /// <summary>The localized text for a damaged file.</summary>
    public static string DamagedText => Localized.Of("That file is damaged, so nothing was imported.");

    /// <summary>The localized text for an import that failed for any other reason.</summary>
    public static string FailedText =>
        Localized.Of("Allalin could not import your connections. The details are in the log.");

    /// <summary>The localized text for a file holding too many connections.</summary>
    public static string TooManyText =>
        Localized.Format("That file holds more connections than Allalin can import at once ({0}), so nothing was imported.", 1000);

    /// <summary>Words how many connections were imported.</summary>
    public static string ImportedText(int count) =>
        count != 1
            ? Localized.Format("Imported {0} connections.", count)
            : Localized.Of("Imported 1 connection.");

    /// <summary>Words how many connections were kept before an import was cancelled.</summary>
    public static string PartlyImportedText(int count) =>
        Localized.Format("Import cancelled. Connections added before it stopped: {0}.", count);

    /// <summary>Words how many connections were skipped because they are already saved.</summary>
    public static string DuplicatesText(int count) =>
        Localized.Format("Already saved, so skipped: {0}.", count);

    /// <summary>Words how many connections could not be imported.</summary>
    public static string NotImportedText(int count) =>
        Localized.Format("Could not be imported: {0}.", count);

    /// <summary>Words how many settings were left out because they could have been credentials.</summary>
    public static string IgnoredSettingsText(int count) =>
        Localized.Format("Settings that could have been credentials, left out: {0}.", count);

    /// <summary>Words why the connection at a position in the file was skipped.</summary>
    public static string ReasonText(int position, string reason) =>
        Localized.Format("Connection {0}: {1}", position, reason);

    /// <summary>Words the refusal of a file exported by a newer version.</summary>
    public static string NewerVersionText(int version) =>
        Localized.Format("That file was exported by a newer version of Allalin (format version {0}). Update Allalin to import it.", version);

    /// <summary>Words a file that could not be read.</summary>
    public static string ReadFailedText(string source) =>
        Localized.Format("Allalin could not read {0}. Check that the file still exists and that you can open it.", source);

    /// <summary>Words an import that failed because the credential vault could not be reached.</summary>
    public static string VaultFailedText(string reason) =>
        Localized.Format("Allalin could not read your connections' settings, so nothing was imported: {0}", reason);

    /// <summary>The tab's heading.</summary>
    /// <remarks>
    /// <c>"Add connections from a file exported by Allalin, on this computer or another one."</c>
    /// </remarks>
    public string TabHeading => Heading;

    /// <summary>The tab's title.</summary>
    /// <remarks><c>"Import connections"</c> - the settings window's title for the tab.</remarks>
    public string TitleText => Title;

    /// <summary>The control that asks for the file and imports it.</summary>
    /// <remarks>
    /// <c>"Import connections..."</c>. The ellipsis marks a command that asks a follow-up
    /// question: which file to import.
    /// </remarks>
    public string ImportText => ImportLabel;

    /// <summary>
    /// The words shown while an import is running.
    /// </summary>
    /// <remarks>
    /// <c>"Importing your connections..."</c>.
    /// </remarks>
    public string ImportingText => ImportingNotice;

    /// <summary>Whether an import is in progress.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    public partial bool IsImporting { get; private set; }

    /// <summary>What the tab reports about the last thing it was asked to do.</summary>
    /// <remarks><see langword="null"/> before the first import, so the tab opens on the question, not on a verdict.</remarks>
    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    /// <summary>Why an import was refused or broke, or <see langword="null"/>.</summary>
    /// <remarks>
    /// Kept apart from <see cref="StatusMessage"/>, so the view can lay them out differently.
    /// </remarks>
    [ObservableProperty]
    public partial string? FailureMessage { get; private set; }

    /// <summary>The reasons of the first skipped entries, at most <see cref="MostReasonsListed"/>.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> Reasons { get; private set; } = [];

    /// <summary>How the last import ended, for the view to choose between told and refused.</summary>
    [ObservableProperty]
    public partial ConnectionImportOutcome Outcome { get; private set; }

    /// <summary>
    /// The last import's account of itself, or <see langword="null"/>.
    /// </summary>
    [ObservableProperty]
    public partial ConnectionImportResult? LastResult { get; private set; }

    /// <summary>Whether a new import can be started now.</summary>
    /// <remarks>
    /// One at a time, and not after the model is disposed.
    /// </remarks>
    public bool CanImport => !IsImporting && !_disposed;

    /// <summary>Whether there is anything about skipped entries to show.</summary>
    public bool HasReasons => Reasons.Count > 0;

    partial void OnReasonsChanged(IReadOnlyList<string> value) => OnPropertyChanged(nameof(HasReasons));

    /// <summary>Asks for a file and imports it, unless the model is disposed or an import is already running.</summary>
    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync(CancellationToken cancellationToken)
    {
        if (!CanImport)
        {
            return;
        }

        IsImporting = true;
        Report(ConnectionImportOutcome.None, null, null, []);
        LastResult = null;

        try
        {
            // The dialog is the first await, outside the reading, the checking and the copy, so
            // a refusal to choose - Cancel - never produces a refusal to import.
            ConnectionImportSource? source = await _prompts.AskWhichFileToImportAsync(cancellationToken);

            if (source is null)
            {
                Report(ConnectionImportOutcome.Cancelled, () => CancelledText, null, []);
                return;
            }

            // Taken before reading, for the message shown if the read fails.
            string origin = source.DisplayName;

            byte[] data;
            try
            {
                // Reads at most five megabytes.
                data = await source.ReadAsync(5 * 1024 * 1024, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancelling while the file is being read is cancelling the import, not a read
                // that failed, so it is left for the handler below to report as a cancellation.
                throw;
            }
            catch (ConnectionImportRejectedException)
            {
                // A source that refuses at this point is left for the handler below to word as a
                // refusal, not reported as a file that could not be read.
                throw;
            }
            catch (Exception exception)
            {
                // A file that would not be read is reported in plain words, and the reason goes
                // to the log.
                _logger.LogWarning(exception, "The file picked for a connection import could not be read");
                Report(
                    ConnectionImportOutcome.Failed,
                    null,
                    () => ReadFailedText(origin),
                    []);
                return;
            }

            // The whole file is checked before anything is copied.
            ConnectionImportPlan plan = ConnectionImportFormat.Parse(data);

            // Nothing reads the buffer again, so it is cleared now.
            Array.Clear(data);

            ConnectionImportResult result = await _importer.ImportAsync(plan, cancellationToken);

            LastResult = result;

            // Only a changed list is worth reloading.
            if (result.ChangedAnything)
            {
                _connectionsChanged?.Invoke();
            }

            // Only the first reasons are listed; the description of the outcome still says how
            // many entries were skipped.
            var reasons = result.Skipped
                .Take(MostReasonsListed)
                .Select(skip => ReasonText(skip.Position, skip.Reason))
                .ToList();

            // A cancellation is reported as what it is rather than as the import it interrupted:
            // "partly imported" without the cancellation named would read as a completed import
            // of the connections that were passed, and the rest said about as a problem.
            var outcome = result.WasCancelled
                ? ConnectionImportOutcome.Cancelled
                : result.Imported > 0
                    ? ConnectionImportOutcome.Imported
                    : ConnectionImportOutcome.NothingNew;

            // Kept as a description, so a language change redraws it.
            Report(outcome, () => Describe(result), null, reasons);
        }
        catch (OperationCanceledException)
        {
            Report(ConnectionImportOutcome.Cancelled, () => CancelledText, null, []);
        }
        catch (ConnectionImportRejectedException rejection)
        {
            _logger.LogWarning("A file picked for a connection import was refused: {Problem}", rejection.Problem);
            Report(
                ConnectionImportOutcome.Refused,
                null,
                () => DescribeRefusal(rejection),
                []);
        }
        catch (CredentialVaultUnavailableException exception)
        {
            // Named apart from any other failure, with the vault's own message.
            _logger.LogWarning(exception, "Connections were not imported because the credential vault could not be reached");
            string reason = exception.Message;
            Report(
                ConnectionImportOutcome.Failed,
                null,
                () => VaultFailedText(reason),
                []);
        }
        catch (Exception exception)
        {
            // A natural language description of the exception rather than the exception Message, so
            // no file path, no SQL and no driver text ever reaches the person.
            _logger.LogError(exception, "Connections could not be imported");
            Report(ConnectionImportOutcome.Failed, null, () => FailedText, []);
        }
        finally
        {
            IsImporting = false;
        }
    }

    /// <summary>Describes an import result.</summary>
    /// <param name="result">The result of <see cref="ConnectionImporter.ImportAsync"/>.</param>
    /// <returns>The status text a finished import is shown as.</returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="result"/> is <see langword="null"/>.
    /// </exception>
    public static string Describe(ConnectionImportResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        var parts = new List<string>
        {
            result.WasCancelled
                ? PartlyImportedText(result.Imported)
                : result.Imported > 0
                    ? ImportedText(result.Imported)
                    : NothingNewText,
        };

        if (result.Duplicates > 0)
        {
            parts.Add(DuplicatesText(result.Duplicates));
        }

        if (result.Skipped.Count > 0)
        {
            parts.Add(NotImportedText(result.Skipped.Count));
        }

        if (result.IgnoredSettingCount > 0)
        {
            parts.Add(IgnoredSettingsText(result.IgnoredSettingCount));
        }

        // Credentials are never taken from the file, so an import that kept anything says so.
        if (result.Imported > 0)
        {
            parts.Add(CredentialsNotice);
        }

        return string.Join(" ", parts);
    }

    /// <summary>Describes why a file was refused.</summary>
    /// <param name="rejection">What <see cref="ConnectionImportFormat.Parse"/> refused the file for.</param>
    /// <returns>The failure text an import that was refused is shown as.</returns>
    /// <remarks>
    /// No path, no SQL and no driver text appears here; the rejection's own message is not used.
    /// </remarks>
    public static string DescribeRefusal(ConnectionImportRejectedException rejection)
    {
        ArgumentNullException.ThrowIfNull(rejection);

        return rejection.Problem switch
        {
            ConnectionImportProblem.NewerVersion =>
                rejection.Version is { } version
                    ? NewerVersionText(version)
                    : DamagedText,
            ConnectionImportProblem.UnsupportedVersion =>
                UnsupportedVersionText,
            ConnectionImportProblem.TooLarge =>
                TooLargeText,
            ConnectionImportProblem.TooManyConnections =>
                TooManyText,
            ConnectionImportProblem.Damaged =>
                DamagedText,
            ConnectionImportProblem.NotAConnectionsFile =>
                NotAConnectionsFileText,
            _ =>
                DamagedText,
        };
    }

    /// <summary>Redraws the status and failure lines in the language the view model now reads in.</summary>
    /// <remarks>
    /// Both lines are produced again from the descriptions kept when they were last set.
    /// <see cref="Reasons"/> is not redrawn.
    /// </remarks>
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();

        StatusMessage = _describeStatus?.Invoke();
        FailureMessage = _describeFailure?.Invoke();
    }

    /// <summary>Releases the view model's subscription to the language.</summary>
    /// <remarks>Called by the host once the settings window no longer owns it.</remarks>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopRedrawingWhenTheLanguageChanges();

        // Re-evaluates ImportCommand's CanExecute, so a button held on it is disabled now.
        ImportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Replaces what the tab reports about its last job.</summary>
    private void Report(
        ConnectionImportOutcome outcome,
        Func<string>? status,
        Func<string>? failure,
        IReadOnlyList<string> reasons)
    {
        // Set first, so a redraw triggered by a notification below uses the new descriptions.
        _describeStatus = status;
        _describeFailure = failure;
        Outcome = outcome;
        StatusMessage = status?.Invoke();
        FailureMessage = failure?.Invoke();
        Reasons = reasons;
    }
}
