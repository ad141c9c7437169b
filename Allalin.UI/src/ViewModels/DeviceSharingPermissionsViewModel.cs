namespace Allalin.UI.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;

/// <summary>
/// What one paired device may do with each Workspace and Connection, opened under its row on the
/// Devices page. Saving writes the grants alone: a share made here sends no invitation.
/// </summary>
public sealed partial class DeviceSharingPermissionsViewModel : ViewModelBase
{
    private readonly TrustedDevice _device;
    private readonly SharingGrantRepository _grants;
    private readonly ConnectionRepository _connections;
    private readonly ILogger _logger;

    /// <summary>
    /// Construction reads nothing; Scopes stays empty until LoadAsync runs.
    /// </summary>
    public DeviceSharingPermissionsViewModel(
        TrustedDevice device,
        SharingGrantRepository grants,
        ConnectionRepository connections,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(grants);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(logger);
        _device = device;
        _grants = grants;
        _connections = connections;
        _logger = logger;
    }

    public string Explanation => SharingPermissionsText.Explanation;

    /// <summary>Each Workspace, with its Connections under it.</summary>
    public ObservableCollection<SharingScopeRowViewModel> Scopes { get; } = [];

    public string ScopesAccessibleName => SharingPermissionsText.PermissionsNameFor(DevicePairingText.NameOrUnnamed(_device.Name));

    /// <summary>Shown when there is nothing to share yet.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWarning))]
    public partial string? Warning { get; private set; }

    public bool HasWarning => Warning is not null;

    public string ApplyLabel => SharingPermissionsText.SaveText;

    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; private set; }

    /// <summary>Reads the Workspaces, their Connections and the device's grants.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, because the rest of the method
            // changes Scopes and bound properties.
            var workspaces = await _connections.ListWorkspacesAsync(cancellationToken).ConfigureAwait(true);
            var connections = await _connections.ListConnectionsAsync(cancellationToken).ConfigureAwait(true);
            // The peer is the device id together with its pairing time. ApplyAsync builds the same
            // pair, so reads and writes address the same grants.
            var grants = await _grants.ListForDeviceAsync(new SharingPeer(_device.DeviceId, _device.PairedAt), cancellationToken)
                .ConfigureAwait(true);

            // Cleared only after all three reads succeed, so a failed or cancelled reload leaves
            // the previous rows in place.
            Scopes.Clear();
            foreach (var workspace in workspaces)
            {
                // If several grants name this workspace, only the first is used. With none, the
                // row has no role and SharingPermissions.None.
                var grant = grants.FirstOrDefault(candidate => candidate.WorkspaceId == workspace.Id);
                var row = SharingScopeRowViewModel.ForWorkspace(workspace.Id, workspace.Name, grant?.Role,
                    grant?.Permissions ?? SharingPermissions.None);
                // A connection whose WorkspaceId matches no listed workspace gets no row at all.
                foreach (var connection in connections.Where(connection => connection.WorkspaceId == workspace.Id))
                {
                    // Matched on ConnectionId alone, without checking the grant's workspace.
                    var connectionGrant = grants.FirstOrDefault(candidate => candidate.ConnectionId == connection.Id);
                    row.Connections.Add(SharingScopeRowViewModel.ForWorkspaceConnection(
                        connection.Id,
                        ConnectionName.LabelFor(connection.Name, connection.ProviderType, connection.RootPath),
                        connectionGrant?.Role,
                        connectionGrant?.Permissions ?? SharingPermissions.None));
                }

                Scopes.Add(row);
            }

            // The warning appears only when there are no workspaces; a workspace with no
            // connections still counts.
            Warning = Scopes.Count == 0 ? SharingPermissionsText.NoWorkspacesText : null;
            ErrorMessage = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so it reaches the caller and leaves
            // ErrorMessage unchanged.
            _logger.LogWarning(ex, "A paired device's sharing permissions could not be read");
            ErrorMessage = SharingPermissionsText.LoadFailedText;
        }
    }

    /// <summary>Saves every scope whose choice changed, in one go.</summary>
    [RelayCommand]
    private async Task ApplyAsync()
    {
        // Prepend places each workspace row ahead of its connections. ToList takes a snapshot
        // before the await, so only these rows are marked saved afterwards.
        var changed = Scopes.SelectMany(row => row.Connections.Prepend(row)).Where(row => row.HasChanged).ToList();
        // Both messages are cleared first, so an earlier "saved" or error never shows next to the
        // new outcome.
        StatusMessage = null;
        ErrorMessage = null;
        try
        {
            await _grants.ApplyAsync(new SharingPeer(_device.DeviceId, _device.PairedAt),
                [.. changed.Select(row => row.ToUpdate())]).ConfigureAwait(true);
            // Rows are marked saved only after the write succeeds. On failure they keep
            // HasChanged, so a retry sends them again.
            foreach (var row in changed)
                row.MarkSaved();
            StatusMessage = SharingPermissionsText.SavedText;
        }
        catch (Exception ex)
        {
            // No token is passed to the save, and this catch has no cancellation filter, so every
            // exception ends in SaveFailedText.
            _logger.LogWarning(ex, "A paired device's sharing permissions could not be saved");
            ErrorMessage = SharingPermissionsText.SaveFailedText;
        }
    }
}
