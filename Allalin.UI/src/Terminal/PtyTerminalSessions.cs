using Microsoft.Extensions.Logging;
using Porta.Pty;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI.Terminal;

/// <summary>
/// Starts a local shell on a pseudo-terminal of this computer, the shell chosen in the Terminal
/// settings or else the computer's own.
/// </summary>
public sealed class PtyTerminalSessions : TerminalSessions
{
    private readonly TerminalPreferences _preferences;
    private readonly ILogger<PtyTerminalSessions> _logger;

    public PtyTerminalSessions(TerminalPreferences preferences, ILogger<PtyTerminalSessions> logger)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        ArgumentNullException.ThrowIfNull(logger);

        _preferences = preferences;
        _logger = logger;
    }

    /// <summary>The shell the Terminal settings name, read when the tab opens, so a change reaches
    /// the next terminal and leaves those already open alone.</summary>
    public override TerminalLaunch LaunchForANewTab() => TerminalShell.ForThisPlatform(_preferences.Current.ShellPath);

    /// <exception cref="TerminalStartException">The shell could not be started.</exception>
    public override async Task<IPtyConnection> StartAsync(TerminalLaunch launch, int columns, int rows,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(launch);

        var options = new PtyOptions
        {
            Name = launch.ShellName,
            App = launch.App,
            CommandLine = [.. launch.Arguments],
            Cwd = launch.WorkingDirectory,
            Cols = columns,
            Rows = rows,
            Environment = new Dictionary<string, string>(),
        };

        try
        {
            var connection = await PtyProvider.SpawnAsync(options, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Started the shell {Shell} on a pseudo-terminal, process {Pid}", launch.ShellName, connection.Pid);
            return connection;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The shell {Shell} could not be started", launch.ShellName);
            throw new TerminalStartException(
                Localized.Format("Allalin could not start {0}: {1}", launch.ShellName, exception.Message),
                exception,
                File.Exists(launch.App) ? null : ErrorReason.NotFound);
        }
    }
}
