using Allalin.Core;
using Allalin.Providers;

namespace Allalin.UI;

/// <summary>
/// The words and decisions shown while an SSH connection is being checked against its
/// trusted host keys, kept together with the rules that give a host key its wording.
/// </summary>
/// <remarks>
/// <para>
/// The checking itself, the dialog and the settings list are separate components; keeping
/// their wording here means a new host and a changed one are always described by the same
/// rules. <see cref="RefusedMessageFor"/> is the one message given when a connection is
/// refused.
/// </para>
/// </remarks>
public static class SshHostKeyText
{
    /// <summary>Text shown as the heading of a dialog asking about a server that is not trusted yet.</summary>
    public static string NewTitle => Localization.Localized.Of("Trust this SSH server?");

    /// <summary>Text shown as the heading of the warning raised when a server's key has changed.</summary>
    public static string ChangedTitle => Localization.Localized.Of("Warning: SSH host key has changed");

    /// <summary>Text shown beside the name of the server a key belongs to.</summary>
    public static string HostLabel => Localization.Localized.Of("Server");

    /// <summary>Text shown beside the algorithm of a host key.</summary>
    public static string KeyTypeLabel => Localization.Localized.Of("Key type");

    /// <summary>Text shown beside the fingerprint of a host key.</summary>
    public static string FingerprintLabel => Localization.Localized.Of("Fingerprint");

    /// <summary>Text shown beside the key or keys that were trusted before.</summary>
    public static string TrustedFingerprintsLabel => Localization.Localized.Of("Previously trusted");

    /// <summary>Text shown on the button that trusts a key and goes on connecting.</summary>
    public static string TrustText => Localization.Localized.Of("Trust and connect");

    /// <summary>Text shown on the button that replaces a trusted key and goes on connecting.</summary>
    public static string ReplaceText => Localization.Localized.Of("Replace the trusted key and connect");

    /// <summary>Text shown on the button that refuses the connection, which is also the default.</summary>
    public static string RefuseText => Localization.Localized.Of("Do not connect");

    /// <summary>Text shown beside the check that confirms a changed key with the server's administrator; required before <b>Replace</b> is enabled.</summary>
    public static string ConfirmReplaceText => Localization.Localized.Of(
        "I have confirmed this new fingerprint with the server's administrator.");

    /// <summary>Text shown when a server has never been connected to before.</summary>
    public static string NewExplanation => Localization.Localized.Of(
        "Allalin has not connected to this server before. Compare the fingerprint below with the one the server's administrator gives you. Trust it only if they match; Allalin will then check that the server presents the same key every time.");

    /// <summary>Text shown when a server's key differs from the one trusted for it.</summary>
    public static string ChangedExplanation => Localization.Localized.Of(
        "This server presented a different host key from the one Allalin trusts for it. Someone may be intercepting the connection, or the server may have been reinstalled or had its key replaced. Allalin has not connected and has not sent your password or key.");

    /// <summary>Text shown with <see cref="ChangedExplanation"/>, for a server already trusted under another key.</summary>
    public static string ChangedAdvice => Localization.Localized.Of(
        "Do not replace the trusted key unless the server's administrator has confirmed the new fingerprint.");

    /// <summary>Text shown as the heading of the settings list of trusted host keys.</summary>
    public static string TrustedHostsHeading => Localization.Localized.Of("Trusted SSH hosts");

    /// <summary>Text shown explaining what the settings list is and what removing a key does.</summary>
    public static string TrustedHostsExplanation => Localization.Localized.Of(
        "SSH and SFTP connections only go ahead when the server presents a host key listed here. Remove a key to be asked about that server again the next time Allalin connects to it.");

    /// <summary>Text shown in the settings list when no host key is trusted; a real state, not an error.</summary>
    public static string NoTrustedHostsText => Localization.Localized.Of("No SSH host keys are trusted yet.");

    /// <summary>Text shown on the per-key button that stops trusting a host key.</summary>
    public static string RemoveText => Localization.Localized.Of("Remove");

    /// <summary>Text shown as the heading of the confirmation opened before removing a key.</summary>
    public static string RemoveTitle => Localization.Localized.Of("Remove trusted host key");

    /// <summary>Text shown in the removal confirmation, saying how the key can be earned back.</summary>
    public static string RemoveDetail => Localization.Localized.Of(
        "Allalin will ask you to check this server's fingerprint again the next time it connects to it. Nothing on the server is changed.");

    /// <summary>Text shown in the list and by the Remove button when the trusted hosts file cannot be read or written.</summary>
    public static string TrustedHostsUnreadableText => Localization.Localized.Of(
        "Allalin could not read its list of trusted SSH hosts. The reason is in the log.");

    /// <summary>Text shown when a host key cannot be removed because the trusted hosts file cannot be written.</summary>
    public static string RemoveFailedText => Localization.Localized.Of(
        "Allalin could not update its list of trusted SSH hosts. The reason is in the log.");

    /// <summary>
    /// Gets the question asked before one key is removed, naming it.
    /// </summary>
    /// <param name="key">the key that would be removed.</param>
    public static string RemoveQuestionFor(SshHostKey key)
    {
        // The algorithm is named as well as the host, because one host can have several trusted
        // keys of different algorithms.
        return Localization.Localized.Format("Stop trusting the {0} host key of {1}?", key.Algorithm, key.HostPattern);
    }

    /// <summary>
    /// Gets the accessible name of one key's <b>Remove</b> button.
    /// </summary>
    /// <param name="key">the key the button removes.</param>
    public static string RemoveNameFor(SshHostKey key)
    {
        // Each Remove button needs its own accessible name, so screen readers can tell the rows
        // apart; the host alone is used here.
        return Localization.Localized.Format("Remove the trusted host key of {0}", key.HostPattern);
    }

    /// <summary>
    /// Gets the user-facing message for a connection that was refused, filled with the
    /// server it did not trust and its fingerprint.
    /// </summary>
    /// <param name="check">the check that refused the connection.</param>
    public static string RefusedMessageFor(SshHostKeyCheck check)
    {
        switch (check.Status)
        {
            // A changed key gets the strongest wording and points at the settings list, since the
            // replacement is never offered from this message.
            case SshHostKeyStatus.Changed:
                return Localization.Localized.Format(
                    "Warning: the host key of {0} has changed, so Allalin refused to connect and sent no credentials. It presented {1}. Someone may be intercepting the connection. If the server's administrator confirms the new fingerprint, review it under Settings, Security, Trusted SSH hosts.",
                    check.Presented.HostPattern,
                    check.Presented.Fingerprint);

            // An unknown key only needs trusting, so the user is told to connect again and answer
            // the prompt.
            case SshHostKeyStatus.New:
                return Localization.Localized.Format(
                    "Allalin did not connect because the host key of {0} ({1}) has not been trusted. Connect again and check the fingerprint when Allalin asks.",
                    check.Presented.HostPattern,
                    check.Presented.Fingerprint);

            // Any other status, including a store that could not be read, is worded as a failure
            // to check, with no fingerprint to compare.
            default:
                return Localization.Localized.Format(
                    "Allalin could not check the host key of {0} against its list of trusted SSH hosts, so it did not connect. The reason is in the log.",
                    check.Presented.HostPattern);
        }
    }
}
