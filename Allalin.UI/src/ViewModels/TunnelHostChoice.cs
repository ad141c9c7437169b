using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>One connection offered as the host of a new remote port forward.</summary>
/// <remarks>
/// A tunnel targets a <i>live</i> connection — the tunnel service binds on that
/// connection's gateway and borrows its SSH client. That is why the host is a
/// connection rather than a server: the same server may back two connections,
/// and only one of them actually holds an open session.
/// </remarks>
public sealed record TunnelHostChoice(
    Guid ConnectionId,
    string Label,
    string WorkspaceName,
    bool IsConnected,
    string? Server)
{
    /// <summary>The line shown in the picker: what makes each choice creatable and what it would bind on.</summary>
    public string Detail => IsConnected && Server is not null
        ? Localized.Format("Active session ({0})", Server)
        : WorkspaceName;

    /// <summary>What the picker displays; the text the user actually chooses between.</summary>
    public string DisplayText => $"{Label} · {Detail}";

    /// <summary>
    /// The picker renders choices through their string form, so a choice shows as label and detail;
    /// a connected choice with no server falls back to its workspace name.
    /// </summary>
    public override string ToString() => DisplayText;
}
