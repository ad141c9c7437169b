using System.Reflection;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Allalin.Providers;

/// <summary>What one command run over SSH printed, and how it exited.</summary>
/// <param name="ExitStatus">The exit code; -1 when the server reported none.</param>
/// <param name="Output">What it wrote to standard output.</param>
/// <param name="Error">What it wrote to standard error.</param>
public sealed record SshCommandResult(int ExitStatus, string Output, string Error)
{
    public bool Succeeded => ExitStatus == 0;
}

/// <summary>
/// Reads the exit status a server sends when an interactive shell ends. SSH.NET's shell stream keeps
/// its channel to itself, so the channel's requests are reached through it.
/// </summary>
internal static class SshExitStatus
{
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// Calls <paramref name="onExit"/> with the shell's exit code when the server sends it.
    /// </summary>
    /// <returns>What stops following it, or null when this SSH.NET does not expose the channel.</returns>
    public static Action? Follow(ShellStream stream, Action<int> onExit)
    {
        var channel = stream.GetType().GetField("_channel", Instance)?.GetValue(stream);
        var requests = channel?.GetType().GetEvent("RequestReceived", Instance);
        if (channel is null || requests is null)
        {
            return null;
        }

        // The handler's argument type is internal to SSH.NET, so the delegate is made for it here.
        var relay = new ExitRelay(onExit);
        var handler = Delegate.CreateDelegate(
            requests.EventHandlerType!,
            relay,
            typeof(ExitRelay).GetMethod(nameof(ExitRelay.OnRequest))!.MakeGenericMethod(
                requests.EventHandlerType!.GetGenericArguments()[0]));
        requests.AddEventHandler(channel, handler);
        return () => requests.RemoveEventHandler(channel, handler);
    }

    private sealed class ExitRelay(Action<int> onExit)
    {
        /// <summary>Handles every channel request; only "exit-status" carries a code.</summary>
        public void OnRequest<TArgs>(object? sender, TArgs args)
        {
            var info = args?.GetType().GetProperty("Info", Instance)?.GetValue(args);
            if (info?.GetType().Name == "ExitStatusRequestInfo"
                && info.GetType().GetProperty("ExitStatus", Instance)?.GetValue(info) is uint code)
            {
                onExit((int)Math.Min(code, int.MaxValue));
            }
        }
    }
}

/// <summary>An SSH.NET forwarded port on a connected client, started when it is made.</summary>
internal sealed class SshNetPortForwardChannel : ISshPortForwardChannel
{
    private readonly SshClient _client;
    private readonly ForwardedPort _port;
    private int _disposed;

    public SshNetPortForwardChannel(SshClient client, ForwardedPort port)
    {
        _client = client;
        _port = port;
        _port.Exception += OnException;
        _client.AddForwardedPort(_port);
        try
        {
            _port.Start();
        }
        catch
        {
            _port.Exception -= OnException;
            _client.RemoveForwardedPort(_port);
            _port.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    public int BoundPort => _port switch
    {
        ForwardedPortLocal local => (int)local.BoundPort,
        ForwardedPortDynamic dynamic => (int)dynamic.BoundPort,
        ForwardedPortRemote remote => (int)remote.BoundPort,
        _ => 0,
    };

    /// <inheritdoc />
    public event EventHandler<Exception>? RequestFailed;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _port.Exception -= OnException;
        try
        {
            if (_port.IsStarted)
            {
                _port.Stop();
            }

            _client.RemoveForwardedPort(_port);
        }
        catch (Exception) when (!_client.IsConnected)
        {
            // The session is already gone, and the port with it.
        }

        _port.Dispose();
    }

    private void OnException(object? sender, ExceptionEventArgs args) => RequestFailed?.Invoke(this, args.Exception);
}
