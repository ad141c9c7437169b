using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>
/// Shows the Activity window, led by the application's main window.
/// </summary>
/// <remarks>
/// If the main window is not available there is nowhere sensible to show anything, and the
/// refusal is logged rather than raised: opening a utility window cannot be something that
/// takes the application down with it.
/// </remarks>
public sealed class DialogActivityPrompts : ActivityPrompts
{
    /// <summary>
    /// The log the Activity window reads from; shared, so this prompt never disposes it.
    /// </summary>
    private readonly ActivityLog _log;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<ActivityViewModel> _screenLogger;
    private readonly ILogger<DialogActivityPrompts> _logger;
    /// <summary>
    /// Optional; passed through as is, so a null here reaches the view model as null.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyDictionary<Guid, ProviderType>>>? _connectionProviders;

    /// <summary>
    /// Creates the prompt.
    /// </summary>
    /// <param name="log">The log the Activity window reads from.</param>
    /// <param name="dispatcher">Marshals the log's writers onto the UI thread.</param>
    /// <param name="screenLogger">For the Activity screen's own diagnostics.</param>
    /// <param name="logger">For this prompt's own diagnostics when there is no window to show it in.</param>
    /// <param name="connectionProviders">
    /// Reports which provider type each open session uses; optional.
    /// </param>
    public DialogActivityPrompts(ActivityLog log, IUiDispatcher dispatcher,
        ILogger<ActivityViewModel> screenLogger, ILogger<DialogActivityPrompts> logger,
        Func<CancellationToken, Task<IReadOnlyDictionary<Guid, ProviderType>>>? connectionProviders = null)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(screenLogger);
        ArgumentNullException.ThrowIfNull(logger);
        _log = log;
        _dispatcher = dispatcher;
        _screenLogger = screenLogger;
        _logger = logger;
        _connectionProviders = connectionProviders;
    }

    /// <inheritdoc />
    public override async Task ShowActivityAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Only a classic desktop lifetime has a main window; any other lifetime, or none, yields
        // null here.
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow;
        if (owner == null)
        {
            _logger.LogWarning("The Activity window was not shown because there is no window to show it in");
            return;
        }

        // A fresh view model per showing, so each window starts from the log as it is now.
        var viewModel = new ActivityViewModel(_log, _dispatcher, _screenLogger,
            null, _connectionProviders);
        try
        {
            var window = ActivityWindow.For(viewModel);
            // Loaded when the window is shown, not before: shown modally, it blocks the
            // caller until it closes.
            window.Opened += async (_, _) => await viewModel.LoadAsync();
            // Modal: this await returns only once the window has closed, which is why disposal can
            // follow it.
            await DialogKeyboard.ShowModalAsync(window, owner);
        }
        finally
        {
            // Runs even when creating or showing the window throws, so the view model never
            // outlives its window.
            viewModel.Dispose();
        }
    }
}
