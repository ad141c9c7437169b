using System.Text;
using Porta.Pty;

namespace Allalin.UI;

/// <summary>
/// How text typed for a terminal is delivered to its pseudo-terminal connection.
///
/// Kept apart from the view model because this is the part that touches the
/// connection.
/// </summary>
public abstract class TerminalInput
{
    /// <param name="connection">The terminal's connection; must have a writer.</param>
    /// <exception cref="System.ArgumentNullException">
    /// <paramref name="connection"/> was <see langword="null"/>.
    /// </exception>
    protected TerminalInput(IPtyConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        Connection = connection;
    }

    public IPtyConnection Connection { get; }

    /// <summary>Whether the shell has switched this terminal into bracketed paste.</summary>
    public abstract bool BracketedPasteMode { get; }

    /// <summary>
    /// Sends text to the terminal as if the user had typed it.
    /// </summary>
    public abstract Task SendAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes text straight to the connection as UTF-8, control bytes included.
    /// </summary>
    public static TerminalInput Direct(IPtyConnection connection) => new DirectTerminalInput(connection);

    /// <summary>
    /// Input with no bracketed paste: everything goes to the connection as it is.
    /// </summary>
    private sealed class DirectTerminalInput : TerminalInput
    {
        public DirectTerminalInput(IPtyConnection connection) : base(connection) { }

        public override bool BracketedPasteMode => false;

        public override async Task SendAsync(string text, CancellationToken cancellationToken = default)
        {
            // Written whole in one call, then flushed.
            var bytes = Encoding.UTF8.GetBytes(text);
            var stream = Connection.WriterStream;
            // The text is sent unwrapped: no paste brackets are added, since this input never
            // reports bracketed paste.
            await stream.WriteAsync(bytes, cancellationToken);
            // Flushed so the shell receives the keystrokes now rather than when a buffer fills.
            await stream.FlushAsync(cancellationToken);
        }
    }
}
