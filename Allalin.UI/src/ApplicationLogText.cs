/*
 * Maps each ledger severity and category value to a display word by passing an English key to
 * Localization.Localized.Of.
 */
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Display words for the ledger's code-only labels: the stored values stay
/// English and are localized when shown.
/// </summary>
public static class ApplicationLogText
{
    /// <summary>
    /// Translate in ApplicationLogSink only produces Information, Warning, Error and Critical, so
    /// Success comes from other callers. Any value outside the five named ones, such as a cast
    /// integer, falls back to the Unknown key.
    /// </summary>
    public static string SeverityOf(ApplicationLogSeverity severity) => severity switch
    {
        ApplicationLogSeverity.Information => Localization.Localized.Of("Info"),
        ApplicationLogSeverity.Success => Localization.Localized.Of("Success"),
        ApplicationLogSeverity.Warning => Localization.Localized.Of("Warning"),
        ApplicationLogSeverity.Error => Localization.Localized.Of("Error"),
        ApplicationLogSeverity.Critical => Localization.Localized.Of("Critical"),
        _ => Localization.Localized.Of("Unknown"),
    };

    /// <summary>
    /// Keys are not always the enum name: FileOperations looks up "File operations" and Ssh looks
    /// up "SSH &amp; terminals". A new category needs its own arm here or it shows as Unknown.
    /// </summary>
    public static string CategoryOf(ApplicationLogCategory category) => category switch
    {
        ApplicationLogCategory.System => Localization.Localized.Of("System"),
        ApplicationLogCategory.Connections => Localization.Localized.Of("Connections"),
        ApplicationLogCategory.Workspaces => Localization.Localized.Of("Workspaces"),
        ApplicationLogCategory.FileOperations => Localization.Localized.Of("File operations"),
        ApplicationLogCategory.Sync => Localization.Localized.Of("Sync"),
        ApplicationLogCategory.Ssh => Localization.Localized.Of("SSH & terminals"),
        ApplicationLogCategory.PortForwarding => Localization.Localized.Of("Port Forwarding"),
        ApplicationLogCategory.Transfers => Localization.Localized.Of("Transfers"),
        ApplicationLogCategory.Settings => Localization.Localized.Of("Settings"),
        ApplicationLogCategory.Security => Localization.Localized.Of("Security"),
        _ => Localization.Localized.Of("Unknown"),
    };
}
