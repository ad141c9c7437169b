namespace Allalin.UI;

/// <summary>
///     What the user decided about a host key. <see cref="Refuse" /> is the default.
/// </summary>
public enum HostKeyDecision
{
    /// <summary>
    /// Refuse is zero, so a prompt dismissed or left unanswered never trusts a key.
    /// </summary>
    Refuse = 0,
    Trust,
    Replace
}
