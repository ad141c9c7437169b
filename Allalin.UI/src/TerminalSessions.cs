using Porta.Pty;

namespace Allalin.UI;

/// <summary>
/// How a local shell's PTY gets started, kept apart from the view model so that it
/// can be exercised against a real pseudo-terminal on its own.
/// </summary>
public abstract class TerminalSessions
{
    public const int DefaultColumns = 120;

    public const int DefaultRows = 30;

    public abstract Task<IPtyConnection> StartAsync(TerminalLaunch launch, int columns, int rows,
        CancellationToken cancellationToken);

    /// <summary>
    /// Virtual so a test can supply its own launch in place of the platform shell.
    /// </summary>
    public virtual TerminalLaunch LaunchForANewTab() => TerminalShell.ForThisPlatform();
}
