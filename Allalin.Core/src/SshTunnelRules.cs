using System.Net;

namespace Allalin.Core;

/// <summary>
/// The pure decisions about a tunnel: which fields matter for which kind, what counts
/// as a legal name, host, or port.
/// </summary>
public static class SshTunnelRules
{
    /// <summary>Longest accepted tunnel name, in characters.</summary>
    public const int MaxNameLength = 120;

    /// <summary>Longest accepted host, in characters.</summary>
    public const int MaxHostLength = 253;

    /// <summary>Lowest accepted port.</summary>
    public const int MinPort = 1;

    /// <summary>Highest accepted port.</summary>
    public const int MaxPort = 65535;

    /// <summary>The address a local tunnel listens on when nothing else was asked for.</summary>
    public const string DefaultBindAddress = "127.0.0.1";

    /// <summary>Whether the tunnel's <em>destination</em> fields mean anything at all.</summary>
    public static bool NeedsDestination(SshTunnelKind kind) =>
        kind is SshTunnelKind.Local or SshTunnelKind.Remote;

    /// <summary>Whether a port number is one a socket can actually use.</summary>
    public static bool IsValidPort(int port) => port >= MinPort && port <= MaxPort;

    /// <summary>The name as it is shown and compared: surrounding spaces are not part of it.</summary>
    public static string CleanName(string name) => (name ?? string.Empty).Trim();

    /// <summary>
    /// The host as it is stored and connected to. Surrounding spaces and the brackets
    /// around an IPv6 literal are noise, not part of the address.
    /// </summary>
    public static string CleanHost(string host)
    {
        // Surrounding spaces are trimmed before brackets are checked. Only a bracketed value with
        // something inside loses its brackets: "[::1]" becomes "::1", while "[]" stays as it is.
        var trimmed = (host ?? string.Empty).Trim();
        return trimmed.Length > 2 && trimmed[0] == '[' && trimmed[^1] == ']'
            ? trimmed[1..^1]
            : trimmed;
    }

    /// <summary>
    /// Whether <paramref name="host"/> is something a tunnel can bind to or reach: an IP
    /// address of either family, or a syntactically valid host name.
    /// </summary>
    public static bool IsValidHost(string host)
    {
        // Callers pass the cleaned host, so the length limit applies without spaces or IPv6
        // brackets.
        if (host.Length == 0 || host.Length > MaxHostLength) return false;
        if (IPAddress.TryParse(host, out _)) return true;
        // Once parsing as an IP address has failed, a colon can only mean input like "host:22" or
        // a malformed IPv6 literal. Neither is a host name.
        if (host.Contains(':')) return false;
        // IP literals were already accepted above, so only a DNS-style name counts here.
        return Uri.CheckHostName(host) == UriHostNameType.Dns;
    }

    /// <summary>
    /// Whether binding to <paramref name="bindAddress"/> keeps the listener on this
    /// machine. Everything else opens a port other computers can reach.
    /// </summary>
    public static bool IsLoopback(string bindAddress) =>
        string.Equals(bindAddress, "localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(bindAddress, out var address) && IPAddress.IsLoopback(address));

    /// <summary>
    /// Everything wrong with the given tunnel definition, in a stable order, or an empty
    /// list when it is acceptable. <paramref name="kind"/> decides which parts are
    /// required; see <see cref="NeedsDestination"/>.
    /// </summary>
    public static IReadOnlyList<SshTunnelProblem> Check(
        string name,
        Guid connectionId,
        SshTunnelKind kind,
        string bindAddress,
        int bindPort,
        string destinationHost,
        int? destinationPort)
    {
        // Problems are added in field order: name, connection, bind, destination. This is the
        // stable order the summary promises.
        var problems = new List<SshTunnelProblem>();

        // Each field reports at most one problem, so an empty name never also reports as too long.
        var cleanName = CleanName(name);
        if (cleanName.Length == 0)
        {
            problems.Add(SshTunnelProblem.NameMissing);
        }
        else if (cleanName.Length > MaxNameLength || cleanName.Contains('\n') || cleanName.Contains('\r'))
        {
            // A name containing a line break is reported as NameTooLong even when it is short.
            problems.Add(SshTunnelProblem.NameTooLong);
        }

        // An empty Guid stands for "no connection chosen".
        if (connectionId == Guid.Empty)
        {
            problems.Add(SshTunnelProblem.ConnectionMissing);
        }

        // The address is cleaned first, so " [::1] " is accepted as a bind address.
        var cleanBind = CleanHost(bindAddress);
        if (cleanBind.Length == 0)
        {
            problems.Add(SshTunnelProblem.BindAddressMissing);
        }
        else if (!IsValidHost(cleanBind))
        {
            problems.Add(SshTunnelProblem.BindAddressInvalid);
        }

        if (!IsValidPort(bindPort))
        {
            problems.Add(SshTunnelProblem.BindPortInvalid);
        }

        // For kinds without a destination, the destination fields are ignored, even when they hold
        // invalid values.
        if (NeedsDestination(kind))
        {
            var cleanDestination = CleanHost(destinationHost);
            if (cleanDestination.Length == 0)
            {
                problems.Add(SshTunnelProblem.DestinationHostMissing);
            }
            else if (!IsValidHost(cleanDestination))
            {
                problems.Add(SshTunnelProblem.DestinationHostInvalid);
            }

            // A missing port and an out-of-range port share one problem.
            if (destinationPort is not { } port || !IsValidPort(port))
            {
                problems.Add(SshTunnelProblem.DestinationPortInvalid);
            }
        }

        return problems;
    }
}
