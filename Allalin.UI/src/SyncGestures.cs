namespace Allalin.UI;

using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;

/// <summary>
/// The full gesture behind "Sync now": a Connection without a local folder is asked for one first, the answer is
/// remembered on the Connection, and the run is then started.
/// </summary>
/// <remarks>
/// Shared by every host of the gesture, so the refusals and the folder question live in one place. Planning and
/// queueing stay with <see cref="SyncRuns"/>.
/// </remarks>
public sealed class SyncGestures
{
    private readonly SyncRuns _runs;
    private readonly SyncPrompts _prompts;
    private readonly ConnectionRepository _connections;
    private readonly ILogger<SyncGestures> _logger;

    /// <summary>What the host says when the Connection asked about is not in its store (deleted, or never existed).</summary>
    public static string ConnectionGoneText => SyncRuns.ConnectionGoneText;

    /// <summary>What the host says when the folder question was left unanswered (the dialog closed without a folder).</summary>
    public static string NoFolderChosenText => Allalin.UI.Localization.Localized.Of("No folder was chosen, so nothing was synced.");

    /// <summary>What the host says when the chosen folder could not be saved on the Connection.</summary>
    public static string FolderCouldNotBeRememberedText =>
        Allalin.UI.Localization.Localized.Of("Allalin could not remember that folder for this Connection, so nothing was synced.");

    /// <summary>
    /// Creates the gesture for a host.
    /// </summary>
    /// <param name="runs">The run that plans and, when it proceeds, queues a Sync Session on the host's Transfer Queue.</param>
    /// <param name="prompts">The host's window-owned folder question.</param>
    /// <param name="connections">The host's connection catalog — asked whether the Connection is still there and where its folder is.</param>
    /// <param name="logger">The host's logger.</param>
    public SyncGestures(
        SyncRuns runs,
        SyncPrompts prompts,
        ConnectionRepository connections,
        ILogger<SyncGestures> logger)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(logger);

        _runs = runs;
        _prompts = prompts;
        _connections = connections;
        _logger = logger;
    }

    /// <summary>
    /// Raised after a sync-now gesture has been answered, with the run it produced — refused, held, failed or
    /// completed. A listener that throws does not change the answer.
    /// </summary>
    public event EventHandler<SyncRun>? SyncCompleted;

    /// <summary>
    /// Runs the sync-now gesture: a Connection that already keeps a local folder is run directly; otherwise its
    /// folder is asked for once through the host's <see cref="SyncPrompts"/>, remembered on the Connection, and then
    /// the run is started.
    /// </summary>
    /// <param name="connectionId">The chosen bookmark.</param>
    /// <param name="cancellationToken">Cancels the lookup, the folder question and the run.</param>
    /// <returns>What the gesture decided.</returns>
    /// <exception cref="ArgumentException">Thrown when <paramref name="connectionId"/> is empty.</exception>
    public async Task<SyncRun> SyncNowAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        // Exceptions from RunNowAsync, such as an empty id or cancellation, propagate, and
        // SyncCompleted is not raised for them.
        var outcome = await RunNowAsync(connectionId, cancellationToken);

        try
        {
            SyncCompleted?.Invoke(this, outcome);
        }
        catch (Exception ex)
        {
            // The finished run belongs to the host either way; a listener's failure must not rewrite its answer.
            _logger.LogWarning(
                ex,
                "A listener threw while being told a sync of {ConnectionId} finished",
                connectionId);
        }

        return outcome;
    }

    private async Task<SyncRun> RunNowAsync(Guid connectionId, CancellationToken cancellationToken)
    {
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        var connection = await _connections
            .FindConnectionAsync(connectionId, cancellationToken);

        if (connection is null)
        {
            return SyncRun.Refused(connectionId, ConnectionGoneText);
        }

        // Only a null folder triggers the question. A folder that is set is used as it is, even if
        // it is empty text.
        if (connection.LocalFolderPath is null)
        {
            // No folder yet: show who the question is about, ask, and remember the answer before the run.
            var label = ConnectionName.LabelFor(connection);
            var chosen = await _prompts
                .AskWhichFolderToSyncWithAsync(label, cancellationToken);

            // A blank answer counts the same as a closed dialog, and nothing is saved.
            if (string.IsNullOrWhiteSpace(chosen))
            {
                return SyncRun.Refused(connectionId, NoFolderChosenText);
            }

            // A null result means the connection was not updated. The run is refused rather than
            // started without a folder.
            if (await _connections.UpdateLocalFolderAsync(
                connectionId,
                chosen,
                cancellationToken) is null)
            {
                _logger.LogWarning(
                    "The local folder chosen for connection {ConnectionId} could not be stored",
                    connectionId);

                return SyncRun.Refused(connectionId, FolderCouldNotBeRememberedText);
            }

            _logger.LogInformation(
                "Connection {ConnectionId} is now kept in step with a local folder",
                connectionId);
        }

        // By this point the folder is stored. The run itself re-reads the connection through
        // SyncRuns.
        return await _runs.RunAsync(connectionId, cancellationToken);
    }
}
