using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// The copy the Workspace management window puts behind deleting a Workspace.
/// <para>
/// Deleting a Workspace only forgets the connections <em>Allalin</em> keeps for
/// it; nothing is deleted at the remote end those connections point at.
/// </para>
/// </summary>
public static class WorkspaceDeletionNotice
{
    /// <summary>The window and button title of the confirmation.</summary>
    public static string Title => Localized.Of("Delete workspace");

    /// <summary>The destructive button's label.</summary>
    public static string ConfirmLabel => Localized.Of("Delete");

    /// <summary>
    /// The standing assurance that connection data is left untouched.
    /// </summary>
    public static string RemoteDataAssurance => Localized.Of(
        "Only the local connection configuration is removed. Nothing stored at the remote end is touched: "
        + "no file, folder or bucket is deleted, and the same connections can be added again at any time.");

    /// <summary>States that the removal cannot be reversed.</summary>
    public static string CannotBeUndone => Localized.Of("This cannot be undone.");

    /// <summary>
    /// The question line, naming the Workspace.
    /// </summary>
    public static string QuestionFor(string workspaceName) =>
        $"Delete \"{workspaceName}\"?";

    /// <summary>
    /// What will happen, counting the connections that will go with the
    /// Workspace. Singular and plural read differently.
    /// </summary>
    public static string DetailFor(int connectionCount) =>
        $"{WorkspaceConnectionsRemovedLine(connectionCount)} {RemoteDataAssurance} {CannotBeUndone}";

    /// <summary>
    /// Zero and negative counts share the no-connections wording, e.g. -1 reads as an empty
    /// workspace; 1 gets the singular, 2 and up interpolate the count.
    /// </summary>
    private static string WorkspaceConnectionsRemovedLine(int connectionCount) =>
        connectionCount switch
        {
            <= 0 => "Allalin will forget this workspace. It holds no connections, so nothing else is removed.",
            1 => "Allalin will forget this workspace and the 1 connection in it, deleting that connection's "
                + "saved settings and its credentials from this computer.",
            _ => $"Allalin will forget this workspace and the {connectionCount} connections in it, deleting "
                + "their saved settings and their credentials from this computer."
        };
}
