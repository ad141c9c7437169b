using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// Opens, authenticates and uses an SSH transport.
/// </summary>
/// <remarks>
/// Exists so the transport can be substituted without an SSH server.
/// </remarks>
public interface ISshSessionClient : IDisposable
{
    /// <summary>
    /// Fires when the transport collapses without being asked to, with the cause, if there was one.
    /// </summary>
    event EventHandler<Exception?> ConnectionLost;

    /// <summary>
    /// <see langword="True"/> between a successful <see cref="ConnectAsync"/> and disposal or loss of
    /// the connection.
    /// </summary>
    bool IsConnected
    {
        // Meant to be polled before use; ConnectionLost reports the moment it turns false without
        // a dispose.
        get;
    }

    /// <summary>
    /// The server's version string, or <see langword="null"/> when the client does not report one.
    /// </summary>
    string? ServerVersion => null;

    /// <summary>
    /// Negotiates the transport, validates the host key and authenticates.
    /// </summary>
    /// <param name="cancellationToken">Cancels a connect that is still trying to reach the server.</param>
    Task ConnectAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Runs one command and returns what it printed and how it exited.
    /// </summary>
    /// <param name="commandText">The command line.</param>
    /// <param name="cancellationToken">Aborts the wait.</param>
    /// <returns>The command's result.</returns>
    Task<SshCommandResult> RunCommandAsync(string commandText, CancellationToken cancellationToken);

    /// <summary>
    /// Opens an interactive shell channel.
    /// </summary>
    /// <param name="terminalType">The terminal type to request.</param>
    /// <param name="columns">The terminal width in columns.</param>
    /// <param name="rows">The terminal height in rows.</param>
    /// <returns>The open shell channel.</returns>
    /// <exception cref="NotSupportedException">This client cannot open a shell.</exception>
    ISshShellChannel OpenShell(string terminalType, int columns, int rows) =>
        throw new NotSupportedException("This SSH client cannot open an interactive shell.");

    /// <summary>
    /// Opens a port forward.
    /// </summary>
    /// <param name="kind">The direction of the tunnel.</param>
    /// <param name="bindAddress">The address to bind.</param>
    /// <param name="bindPort">The port to bind.</param>
    /// <param name="destinationHost">The host traffic is forwarded to.</param>
    /// <param name="destinationPort">The port traffic is forwarded to.</param>
    /// <returns>The open forward channel.</returns>
    /// <exception cref="NotSupportedException">This client cannot forward ports.</exception>
    ISshPortForwardChannel OpenForward(
        SshTunnelKind kind,
        string bindAddress,
        int bindPort,
        string destinationHost,
        int destinationPort) =>
        throw new NotSupportedException("This SSH client cannot forward ports.");
}

/// <summary>
/// An interactive shell opened over an SSH transport.
/// </summary>
public interface ISshShellChannel : IDisposable
{
    /// <summary>
    /// Fires when the shell closes.
    /// </summary>
    event EventHandler Closed;

    /// <summary>
    /// The shell's input and output.
    /// </summary>
    Stream Stream
    {
        // Input and output share this one stream; the interface leaves its lifetime to the
        // channel's Dispose.
        get;
    }

    /// <summary>
    /// The shell's exit status, or <see langword="null"/> when none was reported.
    /// </summary>
    int? ExitStatus => null;

    /// <summary>
    /// Tells the server the terminal changed size.
    /// </summary>
    /// <param name="columns">The terminal width in columns.</param>
    /// <param name="rows">The terminal height in rows.</param>
    void Resize(int columns, int rows);
}
