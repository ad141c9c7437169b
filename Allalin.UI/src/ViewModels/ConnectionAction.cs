namespace Allalin.UI.ViewModels;

/// <summary>The actions offered on a connection.</summary>
public enum ConnectionAction
{
    /// <summary>
    /// Edit is zero, the action assumed when none is set.
    /// </summary>
    Edit = 0,
    ChangeCredentials,
    Share,
    ManageSharing,
    Sync,
    Remove
}
