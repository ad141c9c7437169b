using Allalin.UI.ViewModels;

namespace Allalin.UI;

/// <summary>
/// The screens a saved connection is changed in: its details, its credentials, its sharing, and the confirmation
/// before it is removed.
/// </summary>
public abstract class ConnectionEditPrompts
{
    /// <summary>Shows the edit screen; true when the connection was changed.</summary>
    public abstract Task<bool> EditConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>The edit screen's view model, for a host that shows it in place.</summary>
    public abstract EditConnectionViewModel EditScreenFor(Guid connectionId);

    /// <summary>The credentials screen's view model, or null when credentials cannot be changed here.</summary>
    public abstract ChangeCredentialsViewModel? CredentialsScreenFor(Guid connectionId);

    /// <summary>The share screen's view model, or null when sharing is not available.</summary>
    public abstract ShareConnectionViewModel? ShareScreenFor(Guid connectionId, string connectionLabel);

    /// <summary>The sharing management screen's view model, or null when sharing is not available.</summary>
    public abstract ManageConnectionSharingViewModel? ManageSharingScreenFor(Guid connectionId, string connectionLabel);

    /// <summary>Shows the credentials screen; true when new credentials were kept.</summary>
    public abstract Task<bool> ChangeCredentialsAsync(Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>Shows the share screen; true when the connection was shared.</summary>
    public abstract Task<bool> ShareConnectionAsync(Guid connectionId, string connectionLabel, CancellationToken cancellationToken = default);

    /// <summary>Shows the sharing management screen; true when the sharing changed.</summary>
    public abstract Task<bool> ManageSharingAsync(Guid connectionId, string connectionLabel, CancellationToken cancellationToken = default);

    /// <summary>Asks before a connection is removed; only true removes it.</summary>
    public abstract Task<bool> ConfirmRemovalAsync(string connectionName, CancellationToken cancellationToken = default);
}
