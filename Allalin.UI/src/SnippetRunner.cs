using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.UI.Localization;
using Allalin.UI.ViewModels;

namespace Allalin.UI;

/// <summary>
/// What a snippet is about to run: the command, and where it will go.
/// </summary>
public sealed record SnippetRunConfirmation(string SnippetName, string Command, string TargetName, IReadOnlyList<string> DestructiveParts);

/// <summary>
/// How a snippet action ended, with the message to show for it.
/// </summary>
public sealed record SnippetActionOutcome(bool Succeeded, string Message);

/// <summary>
/// Pastes and runs saved commands into one or more live terminals.
/// </summary>
/// <remarks>
/// <para>
/// Both actions go through the terminal's own snippet path rather than writing to the transport, which refuses a
/// terminal that is not connected.
/// </para>
/// <para>
/// Connection and input validation stay in the view model. This class decides asking and recording.
/// </para>
/// </remarks>
public sealed class SnippetRunner
{
    private readonly SnippetLibrary _library;
    private readonly SnippetPrompts _prompts;
    private readonly SystemClipboard? _clipboard;
    private readonly ILogger _logger;

    /// <summary>
    /// Creates a runner.
    /// </summary>
    /// <param name="clipboard">The window clipboard, or <see langword="null"/> when there is none.</param>
    public SnippetRunner(SnippetLibrary library, SnippetPrompts prompts, SystemClipboard? clipboard, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(logger);

        _library = library;
        _prompts = prompts;
        _clipboard = clipboard;
        _logger = logger;
    }

    /// <summary>
    /// Gets the library this runner resolves snippets against.
    /// </summary>
    public SnippetLibrary Library => _library;

    /// <summary>
    /// Gets the prompts this runner asks before acting.
    /// </summary>
    public SnippetPrompts Prompts => _prompts;

    /// <summary>
    /// Gets whether copying is available, which depends on there being a clipboard.
    /// </summary>
    public bool CanCopy => _clipboard is not null;

    /// <summary>
    /// Copies a snippet's command to the clipboard so it can be used outside the terminal.
    /// </summary>
    public async Task<SnippetActionOutcome> CopyAsync(Snippet snippet, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snippet);

        if (_clipboard is null)
        {
            return new SnippetActionOutcome(false, Localized.Of("The clipboard is not available."));
        }

        bool copied;
        try
        {
            // Cancellation is passed on to the caller instead of being reported as a failed copy.
            copied = await _clipboard.SetTextAsync(snippet.Command, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "A snippet could not be copied to the clipboard");
            copied = false;
        }

        return copied
            ? new SnippetActionOutcome(true, Localized.Format("Copied \"{0}\" to the clipboard.", snippet.Name))
            : new SnippetActionOutcome(false, Localized.Of("Allalin could not reach the clipboard. Try again."));
    }

    /// <summary>
    /// Puts a snippet on a terminal without running it.
    /// </summary>
    public async Task<SnippetActionOutcome> PasteAsync(
        Snippet snippet,
        TerminalTabViewModel target,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snippet);
        ArgumentNullException.ThrowIfNull(target);

        // With runNow false the text is typed in without Enter, so the user decides whether to run
        // it.
        var result = await target.SendSnippetAsync(snippet.Command, runNow: false, cancellationToken);

        return result == SnippetSendResult.Sent
            ? new SnippetActionOutcome(true, Localized.Format("Pasted \"{0}\" into {1}. Press Enter in the terminal to run it.", snippet.Name, target.Label))
            : Refused(result, snippet, target);
    }

    /// <summary>
    /// Runs a snippet in one terminal, asking first when it requires confirmation.
    /// </summary>
    public async Task<SnippetActionOutcome> RunAsync(
        Snippet snippet,
        TerminalTabViewModel target,
        CancellationToken cancellationToken = default)
    {
        // The snippet itself is checked for null in RunOnAsync.
        ArgumentNullException.ThrowIfNull(target);

        var outcomes = await RunOnAsync(snippet, [target], cancellationToken);

        return outcomes[0];
    }

    /// <summary>
    /// Runs a snippet in every terminal it is offered to, asking once when it requires confirmation.
    /// </summary>
    /// <remarks>
    /// The question is asked once for all terminals, so a per-tab refusal is returned as an outcome rather than
    /// asked about again.
    /// </remarks>
    public async Task<IReadOnlyList<SnippetActionOutcome>> RunOnAsync(
        Snippet snippet,
        IReadOnlyList<TerminalTabViewModel> targets,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snippet);
        ArgumentNullException.ThrowIfNull(targets);

        // Only live terminals are named in the confirmation, so the user approves the ones that
        // can actually receive the command. Terminals that are not live still get a refused
        // outcome in the loop below.
        var live = targets.Where(target => target.IsLive).ToList();
        if (live.Count == 0)
        {
            // There is one refusal per target, so callers can always pair outcomes with targets by
            // index, and RunAsync can always read outcomes[0].
            return targets.Select(target => Refused(SnippetSendResult.NotConnected, snippet, target)).ToList();
        }

        // The prompt is shown only when there is at least one live terminal, so the user is never
        // asked to approve a run that could not reach anywhere.
        if (snippet.RequiresConfirmation &&
            !await _prompts.ConfirmRunAsync(new SnippetRunConfirmation(
                snippet.Name,
                snippet.Command,
                string.Join(", ", live.Select(target => target.Label)),
                SnippetSafety.DestructiveParts(snippet.Command)), cancellationToken))
        {
            // Declining produces one outcome for every target, keeping the list the same length as
            // the targets list.
            return targets.Select(_ =>
                new SnippetActionOutcome(false, Localized.Format("\"{0}\" was not run.", snippet.Name))).ToList();
        }

        var outcomes = new List<SnippetActionOutcome>(targets.Count);

        // Every target is sent to in turn, not only the live ones, so each target gets its own
        // outcome in the same order. Terminals are sent to one after another, not all at once.
        foreach (var target in targets)
        {
            var result = await target.SendSnippetAsync(snippet.Command, runNow: true, cancellationToken);

            if (result != SnippetSendResult.Sent)
            {
                outcomes.Add(Refused(result, snippet, target));
                continue;
            }

            // Recording use only after the command went out, so a saved snippet that could not be run does not move to the top of the list.
            await _library.RecordUseAsync(snippet.Id, cancellationToken);
            outcomes.Add(new SnippetActionOutcome(true, Localized.Format("Ran \"{0}\" in {1}.", snippet.Name, target.Label)));
        }

        return outcomes;
    }

    private static SnippetActionOutcome Refused(SnippetSendResult result, Snippet snippet, TerminalTabViewModel target)
    {
        var message = result switch
        {
            SnippetSendResult.NotConnected => Localized.Format("{0} is not connected. Reconnect it, then try again.", target.Label),
            // More than one line with nothing able to paste them as one entry: typing the text anyway would run each line as soon as it arrived.
            SnippetSendResult.MultilineNeedsBracketedPaste =>
                Localized.Format("The shell in {0} cannot take several lines without running them. Use Run in terminal, or Copy instead.", target.Label),
            SnippetSendResult.Empty => Localized.Format("\"{0}\" has no command to send.", snippet.Name),
            _ => Localized.Format("Allalin could not type \"{0}\" into {1}. The session may have ended; reconnect it and try again.", snippet.Name, target.Label),
        };

        return new SnippetActionOutcome(false, message);
    }
}
