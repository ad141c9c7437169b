using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>
/// The <see cref="SnippetPrompts"/> a desktop application asks with: a
/// dialog over the window the user is in -- the
/// <see cref="DialogSettingsPrompts"/> convention, the window resolved
/// (the active window, else the main window) every time something asks --
/// once for the edit sheet, once for the run dialog, once for a
/// package's name, twice for the deletes and once for a run's
/// confirmation.
///
/// <para>A caller that has no window to ask over gets <c>false</c> (or no
/// package name) and a warning rather than a crash.</para></summary>
public sealed class DialogSnippetPrompts : SnippetPrompts
{
    private readonly ILogger<DialogSnippetPrompts> _logger;

    public DialogSnippetPrompts(ILogger<DialogSnippetPrompts> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <inheritdoc/>
    public override async Task<bool> EditSnippetAsync(SnippetEditorViewModel editor, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(editor);
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow("The snippet editor");
        // With no owner the answer is false without showing anything. OwnerWindow has already
        // logged the warning.
        return owner is null ? false : await DialogKeyboard.ShowModalAsync<bool>(SnippetEditorDialog.For(editor), owner);
    }

    /// <inheritdoc/>
    public override async Task<bool> RunSnippetAsync(RunSnippetViewModel run, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow("The run snippet dialog");
        return owner is null ? false : await DialogKeyboard.ShowModalAsync<bool>(RunSnippetDialog.For(run), owner);
    }

    /// <inheritdoc/>
    // The package's name is asked with the one-field TextPromptDialog.
    public override async Task<string> AskForPackageNameAsync(FileActionPromptRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow("A snippet package name");
        // null, not an empty string, means no name was given, whether there was no window or the
        // prompt was dismissed.
        return owner is null ? null : await DialogKeyboard.ShowModalAsync<string>(TextPromptDialog.For(request), owner);
    }

    /// <inheritdoc/>
    public override async Task<bool> ConfirmSnippetDeleteAsync(string snippetName, CancellationToken cancellationToken = default)
    {
        // snippetName is not checked here; it goes straight to the dialog factory.
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow("A snippet delete");
        return owner is null ? false : await DialogKeyboard.ShowModalAsync<bool>(ConfirmationDialog.ForSnippetDelete(snippetName), owner);
    }

    /// <inheritdoc/>
    public override async Task<bool> ConfirmPackageDeleteAsync(string packageName, int snippetCount, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow("A snippet package delete");
        return owner is null ? false : await DialogKeyboard.ShowModalAsync<bool>(ConfirmationDialog.ForSnippetPackageDelete(packageName, snippetCount), owner);
    }

    /// <inheritdoc/>
    public override async Task<bool> ConfirmRunAsync(SnippetRunConfirmation confirmation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(confirmation);
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow("Running a snippet that needs confirmation");
        return owner is null ? false : await DialogKeyboard.ShowModalAsync<bool>(ConfirmationDialog.ForSnippetRun(confirmation), owner);
    }

    /// <summary>The window a dialog should be shown over: the active one, else
    /// the main window -- or <c>null</c>, with a warning, when there is
    /// none.</summary>
    private Window OwnerWindow(string what)
    {
        // Unlike the other owner lookups in this file set, this one logs on every path that ends
        // in null, so each public method only has to check for null.
        Window owner = null;
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            owner = lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow;
        }

        if (owner is null)
        {
            // `what` names the refused prompt, for example "A snippet delete", and it starts the
            // logged sentence.
            _logger.LogWarning("{What} was refused because there is no window to ask in", what);
        }
        return owner;
    }
}
