namespace Allalin.UI;

/// <summary>
///     Why an import didn't go through, so the dialog can say which it was.
/// </summary>
public enum ConnectionImportProblem
{
    /// <summary>
    /// Zero means no reason was given, which the dialog can't name.
    /// </summary>
    Unknown = 0,
    NotAConnectionsFile,
    NewerVersion,
    UnsupportedVersion,
    TooLarge,
    TooManyConnections,
    Damaged
}
