using Microsoft.Extensions.Logging;
using Allalin.Data;
using Allalin.UI.ViewModels;

namespace Allalin.UI;

/// <summary>
/// Walks a person who has no workspaces through a first run, so the application opens onto
/// something to work in rather than onto a toolbar and an empty window - and so that run
/// happens once, rather than being assumed every time there is nothing to show.
/// </summary>
/// <remarks>
/// Decided entirely by what is already saved - no workspace and no marker - rather than by
/// a preference, so an installation that already has workspaces stored never reaches the
/// dialogs, and deleting every workspace later does not reopen a finished onboarding.
/// </remarks>
public class FirstRunOnboarding
{
    /// <summary>The branch every onboarding record lives under in <see cref="UiStateStore"/>.</summary>
    public const string KeyPrefix = "onboarding.";

    /// <summary>
    /// The record that says onboarding has run - written for completion and for skipping
    /// alike, so choosing Skip does not ask again.
    /// </summary>
    /// <remarks>
    /// This is all onboarding persists: <see cref="OnboardingResult"/> is a record of the
    /// session's own outcome rather than something the next launch reads.
    /// </remarks>
    public const string CompletedKey = "onboarding.completed";
    /// <summary>
    /// Only the presence of CompletedKey is checked, so this value is written but never compared.
    /// </summary>
    public const string CompletedValue = "true";

    private readonly IWorkspaceManagement _workspaces;
    private readonly UiStateStore _uiState;
    private readonly OnboardingPrompts _prompts;
    private readonly Microsoft.Extensions.Logging.ILogger<FirstRunOnboarding> _logger;

    public FirstRunOnboarding(
        IWorkspaceManagement workspaces,
        UiStateStore uiState,
        OnboardingPrompts prompts,
        Microsoft.Extensions.Logging.ILogger<FirstRunOnboarding> logger)
    {
        ArgumentNullException.ThrowIfNull(workspaces);
        ArgumentNullException.ThrowIfNull(uiState);
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(logger);
        _workspaces = workspaces;
        _uiState = uiState;
        _prompts = prompts;
        _logger = logger;
    }

    /// <summary>
    /// Whether this installation has nothing to show yet and has not been through
    /// onboarding before - so the window is opened onto the dialogs rather than the toolbar.
    /// </summary>
    /// <remarks>
    /// A store that cannot be read at all is reported as "not required", because a first-run
    /// dialog nudging at a launch that is about to fail for the same reason is the worse
    /// failure: that one is already being handled by the launch, not by this.
    /// </remarks>
    public virtual async Task<bool> IsRequiredAsync(CancellationToken cancellationToken = default)
    {
        // Only the marker and the workspace list are read, so a store failure from either ends in
        // the catch below.
        try
        {
            IReadOnlyDictionary<string, string?> record =
                await _uiState.LoadAsync(KeyPrefix, cancellationToken);
            if (record.ContainsKey(CompletedKey))
            {
                // A stored marker, whatever its value, settles it, so deleting every workspace
                // later does not bring the dialogs back.
                return false;
            }

            // An installation that already holds workspaces is marked as done, so later
            // launches need not list them again.
            IReadOnlyList<WorkspaceSummary> existing = await _workspaces.ListAsync(cancellationToken);
            if (existing.Count > 0)
            {
                _logger.LogInformation(
                    "First-run onboarding skipped: this installation already holds {WorkspaceCount} workspaces",
                    existing.Count);
                // The marker write swallows its own failure, so a store that can be read but not
                // written logs a warning and the check runs again next launch.
                await MarkCompletedAsync();
                return false;
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch, so a cancelled launch is not
            // logged as a store failure and reported as not required.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Allalin could not tell whether this is a first run, so the onboarding was not shown");
            return false;
        }
    }

    /// <summary>
    /// Shows the dialogs when a first run is due, and remembers that they have been shown.
    /// </summary>
    /// <remarks>
    /// The marker is written only once a person has had the dialogs and chosen, rather than
    /// before they open, so prompts that could not be shown are asked again on the next
    /// launch rather than silently consumed. Completion and skipping are the same moment to
    /// store: either is the person being finished with what the dialogs were for.
    /// </remarks>
    public async Task<OnboardingResult> RunIfRequiredAsync(CancellationToken cancellationToken = default)
    {
        // Checking again here means a caller need not call IsRequiredAsync first, and an
        // installation with workspaces gets marked on the way.
        if (!await IsRequiredAsync(cancellationToken))
        {
            return OnboardingResult.NotNeeded;
        }

        OnboardingResult result = await _prompts.RunOnboardingAsync(cancellationToken);
        // Prompts that were never shown leave no marker, so the next launch offers them again.
        if (!result.WasShown)
        {
            return result;
        }

        _logger.LogInformation(
            "First-run onboarding finished: workspace {Workspace}, connection {Connection}",
            result.WorkspaceId is null ? "skipped" : "created",
            result.ConnectionId is null ? "skipped" : "added");
        // The marker is written for skipping as well as completing: null ids only change the log
        // line, never whether the run is remembered.
        await MarkCompletedAsync();
        return result;
    }

    private async Task MarkCompletedAsync()
    {
        try
        {
            // CancellationToken.None is used so that, once the person has chosen, a cancellation
            // arriving now cannot lose the marker and bring the dialogs back.
            await _uiState.SetAsync(CompletedKey, CompletedValue, CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception, "Allalin could not remember that the first-run onboarding is done");
        }
    }
}
