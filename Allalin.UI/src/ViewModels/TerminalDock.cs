using System.Threading;
using System.Threading.Tasks;

namespace Allalin.UI.ViewModels;

/// <summary>Starts a terminal session's process at the given size.</summary>
public delegate Task<Porta.Pty.IPtyConnection> TerminalStarter(int columns, int rows, CancellationToken cancellationToken);

/// <summary>Where a session's process is. <see cref="Failed" /> and <see cref="ConnectionLost" /> both mean nothing is attached.</summary>
public enum TerminalTabState
{
    /// <summary>
    /// Starting is zero, so a new tab starts out starting.
    /// </summary>
    Starting = 0,
    Running,
    Exited,
    Failed,
    ConnectionLost
}
