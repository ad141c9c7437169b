namespace Allalin.UI.ViewModels;

/// <summary>One line of a tunnel's output, by the time it arrived.</summary>
public sealed record TunnelLogRow(string Time, string Message, SshTunnelLogLevel Level)
{
    /// <summary>True when the line is something a person should be warned about.</summary>
    public bool IsWarning => Level == SshTunnelLogLevel.Warning;

    /// <summary>True when the line is an error.</summary>
    public bool IsError => Level == SshTunnelLogLevel.Error;
}
