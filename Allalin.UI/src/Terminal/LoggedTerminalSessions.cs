using Porta.Pty;
using Allalin.Data;

namespace Allalin.UI.Terminal;

/// <summary>
/// Records in Application Logs every local shell a terminal starts, and every one that could not
/// start, around the <see cref="TerminalSessions"/> that starts them.
/// </summary>
/// <remarks>Only the shell's name is recorded, never anything typed into it.</remarks>
public sealed class LoggedTerminalSessions : TerminalSessions
{
    private readonly TerminalSessions _inner;
    private readonly ApplicationLog _log;

    public LoggedTerminalSessions(TerminalSessions inner, ApplicationLog log)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(log);

        _inner = inner;
        _log = log;
    }

    public override TerminalLaunch LaunchForANewTab() => _inner.LaunchForANewTab();

    public override async Task<IPtyConnection> StartAsync(TerminalLaunch launch, int columns, int rows,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(launch);

        try
        {
            var connection = await _inner.StartAsync(launch, columns, rows, cancellationToken).ConfigureAwait(false);
            _log.Record(ApplicationLogSeverity.Information, ApplicationLogCategory.Ssh, ApplicationLogSources.LocalTerminal,
                "terminal.started", $"Started {launch.ShellName} in a terminal tab", target: launch.WorkingDirectory);
            return connection;
        }
        catch (TerminalStartException exception)
        {
            _log.Record(ApplicationLogSeverity.Error, ApplicationLogCategory.Ssh, ApplicationLogSources.LocalTerminal,
                "terminal.start-failed", $"{launch.ShellName} could not be started in a terminal tab", target: launch.App,
                exception: exception);
            throw;
        }
    }
}
