using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Two steps that take a brand new install from "No workspace" to a connected browser: create a
/// Workspace, then add a connection. Both reuse the path a user already takes today rather than a
/// parallel one: the Workspace goes through <see cref="IWorkspaceManagement"/> and the connection
/// through <see cref="AddConnectionPrompts"/>, which is the shared wizard the whole shell already opens.
/// </summary>
public sealed partial class OnboardingViewModel : ViewModelBase
{
    /// <summary>How many actions a first run asks of the user. Shown so the steps carry a count.</summary>
    public const int StepCount = 2;

    private readonly IWorkspaceManagement _workspaces;
    private readonly AddConnectionPrompts _addConnection;
    private readonly ILogger<OnboardingViewModel> _logger;
    private readonly SettingsPrompts? _changes;

    /// <summary>Product name shown as the window title.</summary>
    public static string Title => Localized.Of("Welcome to Allalin");

    public static string WelcomeHeadline => Localized.Of("Welcome to Allalin");

    public static string WelcomeText =>
        Localized.Of("Allalin keeps your cloud storage, SFTP and FTP servers in one place. Two quick steps get you started: create a Workspace to hold your connections, then add your first connection.");

    public static string WorkspaceHeadline => Localized.Of("Create your first Workspace");

    public static string WorkspaceText =>
        Localized.Of("A Workspace groups related connections, such as one per project or client. You can rename it or add more Workspaces later.");

    public static string ConnectionHeadline => Localized.Of("Add your first connection");

    public static string ConnectionText =>
        Localized.Of("A connection links Allalin to one storage account, bucket or server. Its credentials are kept in this computer's secure credential store, never in plain text.");

    public static string DoneHeadline => Localized.Of("You're all set");

    public static string DoneWithConnectionText =>
        Localized.Of("Your connection is in the sidebar. Select it to start browsing.");

    public static string DoneWithoutConnectionText =>
        Localized.Of("Your Workspace is ready. Add a connection any time with Add connection in the toolbar.");

    public static string WorkspaceNameLabel => Localized.Of("Workspace name");

    public static string GetStartedLabel => Localized.Of("Get started");

    public static string CreateWorkspaceLabel => Localized.Of("Create workspace");

    public static string AddConnectionLabel => Localized.Of("Add a connection");

    public static string FinishLabel => Localized.Of("Start using Allalin");

    public static string SkipLabel => Localized.Of("Skip for now");

    public static string LaterLabel => Localized.Of("I'll add one later");

    public static string WorkingNotice => Localized.Of("Working on it.");

    public static string WorkspaceFailureText =>
        Localized.Of("Allalin could not create this workspace. The details are in the log.");

    public static string ConnectionFailureText =>
        Localized.Of("Allalin could not open the Add Connection wizard. The details are in the log.");

    public OnboardingViewModel(
        IWorkspaceManagement workspaces,
        AddConnectionPrompts addConnection,
        ILogger<OnboardingViewModel> logger,
        SettingsPrompts? changes = null)
    {
        ArgumentNullException.ThrowIfNull(workspaces);
        ArgumentNullException.ThrowIfNull(addConnection);
        ArgumentNullException.ThrowIfNull(logger);

        _workspaces = workspaces;
        _addConnection = addConnection;
        _logger = logger;
        // Told of what each step saves, so the sidebar behind the window shows it at once, as the done step says.
        _changes = changes;

        RedrawWhenTheLanguageChanges();
    }

    /// <summary>Raised once when the user is done, skipped or closed. The window listens to it.</summary>
    public event EventHandler? Finished;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsWelcome), nameof(IsNamingWorkspace), nameof(IsAddingConnection), nameof(IsDone),
        nameof(Headline), nameof(Explanation), nameof(StepLabel), nameof(PrimaryLabel),
        nameof(SecondaryLabel), nameof(ShowsSecondary))]
    public partial OnboardingStep Step { get; private set; } = OnboardingStep.Welcome;

    /// <summary>The Workspace name the user is about to create, already holding the default.</summary>
    [ObservableProperty]
    private string _workspaceName = StoredConnectionCreation.DefaultWorkspaceName;

    [ObservableProperty]
    public partial string? WorkspaceNameError { get; private set; }

    [ObservableProperty]
    public partial string? FailureMessage { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAct))]
    [NotifyCanExecuteChangedFor(nameof(PrimaryCommand), nameof(SecondaryCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAct))]
    [NotifyCanExecuteChangedFor(nameof(PrimaryCommand), nameof(SecondaryCommand))]
    public partial bool IsFinished { get; private set; }

    /// <summary>The id of the Workspace this run created, or null if it has not created one yet.</summary>
    public Guid? CreatedWorkspaceId { get; private set; }

    /// <summary>The id of the connection this run created, or null if the user skipped it or left.</summary>
    public Guid? CreatedConnectionId { get; private set; }

    /// <summary>True while both buttons can act, so both can be switched on and off together.</summary>
    public bool CanAct => !IsBusy && !IsFinished;

    public bool IsWelcome => Step == OnboardingStep.Welcome;

    public bool IsNamingWorkspace => Step == OnboardingStep.Workspace;

    public bool IsAddingConnection => Step == OnboardingStep.Connection;

    public bool IsDone => Step == OnboardingStep.Done;

    public string Headline => Step switch
    {
        OnboardingStep.Workspace => WorkspaceHeadline,
        OnboardingStep.Connection => ConnectionHeadline,
        OnboardingStep.Done => DoneHeadline,
        _ => WelcomeHeadline,
    };

    public string Explanation => Step switch
    {
        OnboardingStep.Workspace => WorkspaceText,
        OnboardingStep.Connection => ConnectionText,
        OnboardingStep.Done => CreatedConnectionId is null ? DoneWithoutConnectionText : DoneWithConnectionText,
        _ => WelcomeText,
    };

    /// <summary>The position label. Empty on the welcome and on the success step, which is not a step.</summary>
    public string StepLabel => Step switch
    {
        OnboardingStep.Workspace => $"Step 1 of {StepCount}",
        OnboardingStep.Connection => $"Step 2 of {StepCount}",
        _ => string.Empty,
    };

    public string PrimaryLabel => Step switch
    {
        OnboardingStep.Workspace => CreateWorkspaceLabel,
        OnboardingStep.Connection => AddConnectionLabel,
        OnboardingStep.Done => FinishLabel,
        _ => GetStartedLabel,
    };

    public string SecondaryLabel => Step == OnboardingStep.Connection ? LaterLabel : SkipLabel;

    /// <summary>Whether the step has a second choice at all. Only the last step does not.</summary>
    public bool ShowsSecondary => Step != OnboardingStep.Done;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task PrimaryAsync(CancellationToken cancellationToken)
    {
        // The command's CanExecute already checks CanAct, but the method can still be invoked
        // directly, so the guard keeps a finished or busy run from acting again.
        if (!CanAct)
        {
            return;
        }

        // The welcome step only moves forward, the two real steps do their work and advance
        // themselves on success, and any other step (Done) ends the run.
        switch (Step)
        {
            case OnboardingStep.Welcome:
                Step = OnboardingStep.Workspace;
                break;
            case OnboardingStep.Workspace:
                await CreateWorkspaceAsync(cancellationToken);
                break;
            case OnboardingStep.Connection:
                await AddConnectionAsync(cancellationToken);
                break;
            default:
                Finish();
                break;
        }
    }

    [RelayCommand(CanExecute = nameof(CanAct))]
    private void Secondary()
    {
        if (!CanAct)
        {
            return;
        }

        // A failure left on the page by a step that went wrong must not linger into the next step
        // or onto the done page.
        FailureMessage = null;

        // On the connection step the workspace already exists, so "later" leads to the done page
        // rather than closing straight away; on the welcome and workspace steps it ends the run.
        if (Step == OnboardingStep.Connection)
        {
            Step = OnboardingStep.Done;
            return;
        }

        Finish();
    }

    /// <summary>Ends the run. Safe to call more than once and from anywhere (Escape, the title bar).</summary>
    public void Finish()
    {
        // Escape, the title bar and the buttons can all land here, and Finished must be raised
        // only once.
        if (IsFinished)
        {
            return;
        }

        // Set before raising the event so that a listener that calls back in finds the run already
        // finished and CanAct already false.
        IsFinished = true;
        Finished?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The summary of what this run did, for the caller that asked for it.</summary>
    public OnboardingResult ToResult() => new(true, CreatedWorkspaceId, CreatedConnectionId);

    private async Task CreateWorkspaceAsync(CancellationToken cancellationToken)
    {
        // Both messages are cleared before the attempt so that only the outcome of this attempt is
        // shown.
        WorkspaceNameError = null;
        FailureMessage = null;
        // IsBusy turns CanAct off, which disables both commands until the finally block turns it
        // back on, so a second click cannot create a second workspace.
        IsBusy = true;

        try
        {
            var result = await _workspaces.CreateAsync(WorkspaceName, cancellationToken);

            // Success alone is not enough: without an id the connection step would have nowhere to
            // save, so that case is shown as a failure too.
            if (result is { Succeeded: true, WorkspaceId: { } workspaceId })
            {
                CreatedWorkspaceId = workspaceId;
                _changes?.NotifyConnectionsChanged();
                Step = OnboardingStep.Connection;
            }
            else
            {
                // A refusal such as a bad name is shown next to the name field, falling back to
                // the generic text when the result carries no message.
                WorkspaceNameError = result.Message ?? WorkspaceFailureText;
            }
        }
        catch (OperationCanceledException)
        {
            // The user closed the window while the workspace was being written. The run is already
            // gone with it, and there is nobody left to show a failure to.
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The first-run onboarding could not create a workspace");
            // An unexpected exception is logged and shown as a general failure, not as a name
            // error, since the name may be fine.
            FailureMessage = WorkspaceFailureText;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task AddConnectionAsync(CancellationToken cancellationToken)
    {
        // Guarded rather than assumed, because the connection is saved into this workspace id.
        if (CreatedWorkspaceId is not { } workspaceId)
        {
            // Practically unreachable: the second step only opens once the first has succeeded. A
            // missing workspace goes back a step rather than trying to save a connection nowhere.
            Step = OnboardingStep.Workspace;
            return;
        }

        FailureMessage = null;
        // Keeps both buttons off while the wizard is open, so the wizard cannot be opened twice.
        IsBusy = true;

        try
        {
            var connectionId = await _addConnection.AddConnectionToAsync(workspaceId, cancellationToken);

            // The step only advances when the wizard returns an id, and that id is what later
            // selects the done text with a connection.
            if (connectionId is { } savedId)
            {
                CreatedConnectionId = savedId;
                _changes?.NotifyConnectionsChanged();
                Step = OnboardingStep.Done;
            }

            // Null means the user backed out of the wizard. The page stays put so they can try
            // again or use the secondary button.
        }
        catch (OperationCanceledException)
        {
            // See CreateWorkspaceAsync.
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The first-run onboarding could not show the Add Connection wizard");
            FailureMessage = ConnectionFailureText;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
