using Allalin.Providers;

namespace Allalin.UI;

/// <summary>
/// Asks the user about an SSH host key Allalin does not trust yet, or one that changed.
/// </summary>
public abstract class HostKeyPrompts
{
    /// <summary>
    /// Whether to trust the new key, replace the trusted one, or refuse. Refusing is what a dismissed prompt means.
    /// </summary>
    public abstract Task<HostKeyDecision> DecideAsync(SshHostKeyCheck check, CancellationToken cancellationToken = default);
}
