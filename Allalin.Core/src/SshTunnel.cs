/*
 * Stores one port forward tied to a connection id. Create stamps a time-ordered id and creation
 * time, then calls Edit, which validates every input before it changes any field.
 * SshTunnelRules.Check collects all problems at once, and Edit joins them into one exception
 * message. Only after the check passes are the name and hosts cleaned and assigned. Kinds that
 * need no destination store a null destination host and port, whatever was passed in.
 */
namespace Allalin.Core;

/// <summary>One port forward of one stored connection.</summary>
public sealed class SshTunnel
{
    public Guid Id { get; private set; }
    public Guid ConnectionId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public SshTunnelKind Kind { get; private set; }

    /// <summary>On which interface the tunnel listens; the loopback one unless you chose otherwise.</summary>
    public string BindAddress { get; private set; } = "127.0.0.1";

    /// <summary>The port on this computer connections arrive at.</summary>
    public int BindPort { get; private set; }

    /// <summary>Where traffic leads from the far side; null for kinds that need no destination.</summary>
    public string? DestinationHost { get; private set; }

    public int? DestinationPort { get; private set; }
    public bool AutoReconnect { get; private set; }
    public long CreatedAtUtcTicks { get; private set; }
    public long UpdatedAtUtcTicks { get; private set; }

    private SshTunnel() { }

    public static SshTunnel Create(
        string name,
        Guid connectionId,
        SshTunnelKind kind,
        string? bindAddress,
        int bindPort,
        string? destinationHost,
        int? destinationPort,
        bool autoReconnect,
        DateTimeOffset now)
    {
        var tunnel = new SshTunnel { Id = Guid.CreateVersion7(), CreatedAtUtcTicks = now.UtcTicks };
        tunnel.Edit(name, connectionId, kind, bindAddress, bindPort, destinationHost, destinationPort, autoReconnect, now);
        return tunnel;
    }

    public void Edit(
        string name,
        Guid connectionId,
        SshTunnelKind kind,
        string? bindAddress,
        int bindPort,
        string? destinationHost,
        int? destinationPort,
        bool autoReconnect,
        DateTimeOffset now)
    {
        // Rejects integers cast to SshTunnelKind that name no defined member, before the rules see
        // them.
        if (!Enum.IsDefined(kind))
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown tunnel kind.");

        IReadOnlyList<SshTunnelProblem> problems = SshTunnelRules.Check(
            name, connectionId, kind, bindAddress, bindPort, destinationHost, destinationPort);
        // Problems are joined with ", " into a single message, for example "The tunnel definition
        // is not valid: A, B.", so every fault is reported together.
        if (problems.Count > 0)
            throw new ArgumentException("The tunnel definition is not valid: " + string.Join(", ", problems) + ".");

        // Decides whether the destination host and port are kept or cleared to null.
        bool needsDestination = SshTunnelRules.NeedsDestination(kind);
        Name = SshTunnelRules.CleanName(name);
        ConnectionId = connectionId;
        Kind = kind;
        // Edit always replaces the property's initial loopback value with the result of CleanHost.
        BindAddress = SshTunnelRules.CleanHost(bindAddress);
        BindPort = bindPort;
        DestinationHost = needsDestination ? SshTunnelRules.CleanHost(destinationHost) : null;
        DestinationPort = needsDestination ? destinationPort : null;
        AutoReconnect = autoReconnect;
        // CreatedAtUtcTicks is set only in Create; each edit moves UpdatedAtUtcTicks alone.
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    public override string ToString() => $"SshTunnel {{ Id = {Id}, Name = {Name}, Kind = {Kind} }}";
}
