using Allalin.UI.ViewModels;

namespace Allalin.UI;

/// <summary>
/// The choices the snippet library asks the window for: editing and running a snippet, naming a package,
/// confirming a delete, and approving a command that is about to be run.
/// </summary>
public abstract class SnippetPrompts
{
    /// <summary>
    /// Edits a snippet with the shared draft editor.
    /// </summary>
    /// <returns><see langword="true"/> when the editor was completed rather than cancelled.</returns>
    public abstract Task<bool> EditSnippetAsync(SnippetEditorViewModel editor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Picks where a snippet goes and what terminal it runs in.
    /// </summary>
    /// <returns><see langword="true"/> when the run went ahead rather than was cancelled.</returns>
    public abstract Task<bool> RunSnippetAsync(RunSnippetViewModel run, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks what a new, or renamed, package should be called.
    /// </summary>
    /// <returns>The name the user typed, or <see langword="null"/> when they cancelled.</returns>
    public abstract Task<string?> AskForPackageNameAsync(FileActionPromptRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Confirms deleting a snippet.
    /// </summary>
    public abstract Task<bool> ConfirmSnippetDeleteAsync(string snippetName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Confirms deleting a package that holds <paramref name="snippetCount"/> snippets.
    /// </summary>
    public abstract Task<bool> ConfirmPackageDeleteAsync(string packageName, int snippetCount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Confirms running a command, or a command that is about to run in more than one terminal.
    /// </summary>
    /// <param name="confirmation">What is about to run and what is destructive.</param>
    public abstract Task<bool> ConfirmRunAsync(SnippetRunConfirmation confirmation, CancellationToken cancellationToken = default);
}
