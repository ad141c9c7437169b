namespace Allalin.UI;

/// <summary>The terminal tabs to reopen, in order, and which of them was selected.</summary>
public sealed record TerminalSession(IReadOnlyList<RememberedTerminal> Terminals, int? Selected);

/// <summary>One terminal worth reopening: a local shell, or a shell on an SSH connection.</summary>
public sealed record RememberedTerminal(Guid? ConnectionId)
{
    /// <summary>A local shell has no connection to identify it, so it is always this one.</summary>
    public static RememberedTerminal Local { get; } = new((Guid?)null);

    /// <summary>A shell on the SSH connection <paramref name="connectionId"/>.</summary>
    public static RememberedTerminal Ssh(Guid connectionId) => new(connectionId);
}
