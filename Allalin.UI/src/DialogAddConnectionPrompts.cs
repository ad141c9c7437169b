using System.Linq;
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
/// Shows the Add Connection dialog, parented by the application's active window.
/// </summary>
public sealed class DialogAddConnectionPrompts : AddConnectionPrompts
{
    private readonly IConnectionCreation _creation;
    private readonly ConnectionTest _test;
    private readonly ILogger<AddConnectionViewModel> _wizardLogger;
    private readonly ILogger<DialogAddConnectionPrompts> _logger;
    private readonly IFeatureGate _features;
    private readonly LocalFilePicker? _filePicker;
    private readonly ConnectionSignIn? _signIn;

    /// <summary>
    /// Creates the prompt.
    /// </summary>
    /// <param name="creation">The facade the wizard creates through.</param>
    /// <param name="test">The wizard's pre-save probe.</param>
    /// <param name="wizardLogger">The wizard's own logger.</param>
    /// <param name="logger">For this prompt's own diagnostics.</param>
    /// <param name="features">
    /// The availability decision for the connection types the wizard may offer.
    /// Optional, defaulting to permissive.
    /// </param>
    /// <param name="filePicker">
    /// The native picker behind the Local Folder tab's Browse button. Optional.
    /// </param>
    /// <param name="signIn">
    /// The cloud wizards' sign-in port. Optional.
    /// </param>
    public DialogAddConnectionPrompts(IConnectionCreation creation, ConnectionTest test,
        ILogger<AddConnectionViewModel> wizardLogger, ILogger<DialogAddConnectionPrompts> logger,
        IFeatureGate? features = null, LocalFilePicker? filePicker = null,
        ConnectionSignIn? signIn = null)
    {
        ArgumentNullException.ThrowIfNull(creation);
        ArgumentNullException.ThrowIfNull(test);
        ArgumentNullException.ThrowIfNull(wizardLogger);
        ArgumentNullException.ThrowIfNull(logger);
        _creation = creation;
        _test = test;
        _wizardLogger = wizardLogger;
        _logger = logger;
        // Without a gate the wizard offers every connection type.
        _features = features ?? AllowAllFeatureGate.Instance;
        _filePicker = filePicker;
        _signIn = signIn;
    }

    /// <inheritdoc />
    public override Task<Guid?> AddConnectionAsync(CancellationToken cancellationToken = default) =>
        ShowAsync(workspaceId: null, cancellationToken);

    /// <inheritdoc />
    public override Task<Guid?> AddConnectionToAsync(Guid workspaceId,
        CancellationToken cancellationToken = default) =>
        ShowAsync(workspaceId, cancellationToken);

    /// <summary>
    /// A null workspace means the connection is added without one; both public entry points end
    /// here.
    /// </summary>
    private async Task<Guid?> ShowAsync(Guid? workspaceId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner == null)
        {
            _logger.LogWarning("The Add Connection wizard was refused because there is no window to show it in");
            // Null is also what a cancelled wizard returns, so callers cannot tell a refusal from
            // a cancel.
            return null;
        }

        var viewModel = new AddConnectionViewModel(_creation, _test, _wizardLogger,
            workspaceId, _features, _filePicker, _signIn);
        // The plan limit is checked before the wizard is shown.
        await viewModel.CheckPlanLimitAsync(cancellationToken);
        await DialogKeyboard.ShowModalAsync<bool>(AddConnectionDialog.For(viewModel), owner);
        // Read after the dialog closes; the dialog's own bool result is not used.
        return viewModel.CreatedConnectionId;
    }

    /// <summary>
    /// The active window on a desktop host, falling back to the main window so a dialog
    /// opened while focus is momentarily elsewhere still parents correctly.
    /// </summary>
    private static Window? OwnerWindow()
    {
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        // The first active window wins; when none is active, as while focus is in another
        // application, the main window is used.
        return lifetime?.Windows.FirstOrDefault(window => window.IsActive)
            ?? lifetime?.MainWindow;
    }
}
