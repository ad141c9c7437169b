using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>
/// Shows the first-run onboarding window over the main window.
///
/// Whether a connection was opened afterwards is <see cref="OnboardingViewModel.ToResult"/>'s ask of
/// the view model, never of this class.
///
/// The onboarding window is only shown once the main window is on screen
/// (<see cref="WhenOnScreenAsync"/>).
/// </summary>
public sealed class DialogOnboardingPrompts : OnboardingPrompts
{
    private readonly IWorkspaceManagement _workspaces;
    private readonly AddConnectionPrompts _addConnection;
    private readonly ILogger<OnboardingViewModel> _screenLogger;
    private readonly ILogger<DialogOnboardingPrompts> _logger;
    private readonly SettingsPrompts _changes;

    public DialogOnboardingPrompts(
        IWorkspaceManagement workspaces,
        AddConnectionPrompts addConnection,
        ILogger<OnboardingViewModel> screenLogger,
        ILogger<DialogOnboardingPrompts> logger,
        SettingsPrompts changes)
    {
        ArgumentNullException.ThrowIfNull(workspaces);
        ArgumentNullException.ThrowIfNull(addConnection);
        ArgumentNullException.ThrowIfNull(screenLogger);
        ArgumentNullException.ThrowIfNull(logger);

        _workspaces = workspaces;
        _addConnection = addConnection;
        _screenLogger = screenLogger;
        _logger = logger;
        _changes = changes;
    }

    public override async Task<OnboardingResult> RunOnboardingAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Onboarding always goes over the main window, never over whichever window happens to be
        // active.
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        if (owner is null)
        {
            _logger.LogWarning(
                "The first-run onboarding was not shown because there is no main window to show it over");

            return OnboardingResult.NotShown;
        }

        // Waiting first keeps a modal from being attached to an owner that has not yet been shown.
        await WhenOnScreenAsync(owner, cancellationToken);

        // A fresh view model each run, so no answer from an earlier run carries over.
        var viewModel = new OnboardingViewModel(_workspaces, _addConnection, _screenLogger, _changes);
        var window = OnboardingWindow.For(viewModel);

        // The window's own return value is not used; the outcome is read from the view model
        // afterwards.
        await DialogKeyboard.ShowModalAsync(window, owner);

        return viewModel.ToResult();
    }

    /// <summary>
    /// A window that is already visible has nothing left to wait for; otherwise this waits for the
    /// window's opened event.
    /// </summary>
    private static Task WhenOnScreenAsync(Window owner, CancellationToken cancellationToken)
    {
        if (owner.IsVisible)
        {
            return Task.CompletedTask;
        }

        // Continuations run asynchronously so the rest of onboarding does not run inside the
        // Opened event handler.
        var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnOpened(object? sender, EventArgs args)
        {
            // The handler unhooks itself so it fires at most once and does not keep the task
            // alive.
            owner.Opened -= OnOpened;
            opened.TrySetResult();
        }

        owner.Opened += OnOpened;

        // Cancelling ends the wait but leaves the handler hooked until the window does open.
        return opened.Task.WaitAsync(cancellationToken);
    }
}
