/*
 * Runs a one-button export of the saved connections and reports how it ended. The command builds
 * the export document first, stops early when it holds no connections, then asks where to save,
 * writes the content and reports the result. Every outcome goes through Report, which keeps the
 * status and failure texts as functions so that RedrawForLanguage can rebuild them in a newly
 * chosen language. IsExporting and the disposed flag together decide whether the command can run.
 * Dispose disables the command for good and stops the language redraw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Security;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The settings page that exports the saved connections to a file, without their passwords, keys
/// or other credentials.
/// </summary>
public sealed partial class ConnectionExportSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly ConnectionExporter _exporter;
    private readonly ConnectionExportPrompts _prompts;
    private readonly ILogger<ConnectionExportSettingsViewModel> _logger;
    /// <summary>
    /// Set only by Dispose and never cleared, so once disposed CanExport stays false.
    /// </summary>
    private bool _disposed;

    // What the status and the failure line currently say, kept as the means of saying it so the two
    // texts are redrawn in the newly chosen language rather than left behind in the old one.
    private Func<string?>? _describeStatus;
    private Func<string?>? _describeFailure;

    public static string TabName => Localized.Of("Import and export");
    public static string Heading => Localized.Of("Save your connections to a file you can keep as a backup or take to another computer.");
    public static string Title => Localized.Of("Export connections");
    public static string SecretsNotice => Localized.Of("Passwords, private keys, access key IDs, key file paths and other credentials are never included. You will need to enter them again wherever you use the file.");
    public static string ExportLabel => Localized.Of("Export connections...");
    public static string ExportingNotice => Localized.Of("Exporting your connections...");
    public static string CancelledText => Localized.Of("Export cancelled. Nothing was saved.");
    public static string NothingToExportText => Localized.Of("There are no connections to export yet.");
    public static string FailedText => Localized.Of("Allalin could not export your connections, so nothing was saved. The details are in the log.");
    public static string RefusedText => Localized.Of("Allalin stopped the export because the file would have contained a secret. Nothing was saved.");

    public ConnectionExportSettingsViewModel(
        ConnectionExporter exporter,
        ConnectionExportPrompts prompts,
        ILogger<ConnectionExportSettingsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(exporter);
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(logger);

        _exporter = exporter;
        _prompts = prompts;
        _logger = logger;
        // Dispose undoes this with StopRedrawingWhenTheLanguageChanges.
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>
    /// Picks the singular or plural sentence: a count of 1 gives "Exported 1 connection to …", and
    /// 3 gives "Exported 3 connections to …". A count of zero never arrives here, because
    /// ExportAsync reports NothingToExport first.
    /// </summary>
    public static string ExportedText(int count, string destination) => count == 1
        ? Localized.Format("Exported 1 connection to {0}. No passwords, keys or other credentials were included.", destination)
        : Localized.Format("Exported {0} connections to {1}. No passwords, keys or other credentials were included.", count, destination);

    public static string WriteFailedText(string destination) =>
        Localized.Format("Allalin could not save {0}. Check that the folder still exists and that you can write to it, then try again.", destination);

    public static string VaultFailedText(string reason) =>
        Localized.Format("Allalin could not read your connections' settings, so nothing was saved: {0}", reason);

    public string TabHeading => Heading;

    public string TitleText => Title;

    public string SecretsText => SecretsNotice;

    public string ExportText => ExportLabel;

    public string ExportingText => ExportingNotice;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
    public partial bool IsExporting { get; private set; }

    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    [ObservableProperty]
    public partial string? FailureMessage { get; private set; }

    [ObservableProperty]
    public partial ConnectionExportOutcome Outcome { get; private set; }

    /// <summary>
    /// A change to IsExporting re-queries ExportCommand through its attribute, but a change to
    /// _disposed does not, so Dispose has to notify the command by hand.
    /// </summary>
    public bool CanExport => !IsExporting && !_disposed;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync(CancellationToken cancellationToken)
    {
        // Checked again because the command can be invoked without its CanExecute being consulted
        // first.
        if (!CanExport)
        {
            return;
        }

        IsExporting = true;
        // Clears the previous run's outcome and both messages, so no old text stays on screen
        // while this run is in progress.
        Report(ConnectionExportOutcome.None);

        try
        {
            try
            {
                // The document is built before the save prompt, so an empty set of connections
                // never opens the file prompt.
                ConnectionExportDocument document = await _exporter.BuildAsync(cancellationToken);

                if (document.ConnectionCount == 0)
                {
                    Report(ConnectionExportOutcome.NothingToExport, status: () => NothingToExportText);
                    return;
                }

                ConnectionExportTarget? target = await _prompts.AskWhereToSaveAsync(
                    ConnectionExportFormat.SuggestedFileName(_exporter.Now), cancellationToken);

                // A null target means nothing was picked, and that is reported the same way as a
                // cancellation.
                if (target is null)
                {
                    Report(ConnectionExportOutcome.Cancelled, status: () => CancelledText);
                    return;
                }

                // Copied into a local so the closures passed to Report keep this name and can
                // rebuild their text on a later redraw.
                var destination = target.DisplayName;

                try
                {
                    await target.WriteAsync(document.Content, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that the outer handler reports Cancelled instead
                    // of treating it as a write failure.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Connections could not be written to the file that was picked for the export");
                    Report(ConnectionExportOutcome.Failed, failure: () => WriteFailedText(destination));
                    // Returning here skips the success log, and the finally block still clears
                    // IsExporting.
                    return;
                }

                _logger.LogInformation("{Count} connections were exported without their credentials", document.ConnectionCount);
                var count = document.ConnectionCount;
                Report(ConnectionExportOutcome.Exported, status: () => ExportedText(count, destination));
            }
            catch (OperationCanceledException)
            {
                // Catches cancellation from any stage: building, prompting or writing.
                Report(ConnectionExportOutcome.Cancelled, status: () => CancelledText);
            }
            catch (CredentialVaultUnavailableException vault)
            {
                _logger.LogWarning(vault, "Connections were not exported because their settings could not be read");
                // Only the surrounding sentence is localized again on redraw; the exception's
                // message text is kept exactly as it was thrown.
                var reason = vault.Message;
                Report(ConnectionExportOutcome.Failed, failure: () => VaultFailedText(reason));
            }
            catch (ConnectionExportRefusedException refused)
            {
                _logger.LogError(refused, "A connection export was stopped because it would have contained a withheld value");
                Report(ConnectionExportOutcome.Failed, failure: () => RefusedText);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Connections could not be exported");
                Report(ConnectionExportOutcome.Failed, failure: () => FailedText);
            }
        }
        finally
        {
            // Runs on every return and exception path, which re-enables the command.
            IsExporting = false;
        }
    }

    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();

        // Calls the stored describers again in the new language; a describer that is null leaves
        // its message null.
        StatusMessage = _describeStatus?.Invoke();
        FailureMessage = _describeFailure?.Invoke();
    }

    public void Dispose()
    {
        // A second call does nothing, so the language redraw is stopped only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        StopRedrawingWhenTheLanguageChanges();

        // Lets the bound button re-query CanExport now that _disposed is true.
        ExportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Stores the describers and evaluates them straight away. Leaving out either argument clears
    /// that message, so each report replaces both the status text and the failure text.
    /// </summary>
    private void Report(ConnectionExportOutcome value, Func<string?>? status = null, Func<string?>? failure = null)
    {
        _describeStatus = status;
        _describeFailure = failure;
        Outcome = value;
        StatusMessage = status?.Invoke();
        FailureMessage = failure?.Invoke();
    }
}
