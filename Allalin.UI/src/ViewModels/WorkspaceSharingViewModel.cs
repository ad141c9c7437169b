namespace Allalin.UI.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;

/// <summary>
/// Shares one Workspace: the devices it is shared with, each saved on its own, and the paired
/// devices it can still be shared with.
/// </summary>
public sealed partial class WorkspaceSharingViewModel : ViewModelBase
{
    private readonly Guid _workspaceId;
    private readonly WorkspaceSharingService _sharing;
    private readonly Func<string, Task<bool>> _confirmRemove;
    private readonly ILogger _logger;
    /// <summary>
    /// Replaced on every search, so StopProbing cancels only the latest probe. Earlier probes were
    /// already cancelled when it was replaced.
    /// </summary>
    private CancellationTokenSource _probing = new();
    /// <summary>
    /// True only while the loaded value is copied into ShareNewConnections, so that copy is not
    /// written back as a change.
    /// </summary>
    private bool _loading;

    /// <param name="confirmRemove">Asks, with the device's name, whether the Workspace stops being shared with it.</param>
    public WorkspaceSharingViewModel(
        Guid workspaceId,
        string workspaceName,
        WorkspaceSharingService sharing,
        Func<string, Task<bool>> confirmRemove,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(workspaceName);
        ArgumentNullException.ThrowIfNull(sharing);
        ArgumentNullException.ThrowIfNull(confirmRemove);
        ArgumentNullException.ThrowIfNull(logger);
        _workspaceId = workspaceId;
        WorkspaceName = workspaceName;
        _sharing = sharing;
        _confirmRemove = confirmRemove;
        _logger = logger;
        // Devices being added start with read-only default access.
        NewDefaultAccess = SharingScopeRowViewModel.ForWorkspaceDefault(workspaceId,
            WorkspaceSharingText.DefaultAccessFor(WorkspaceSharingText.AddDevicesHeading), SharingRole.ReadOnly);
    }

    public static string Title => WorkspaceSharingText.Title;

    public string WorkspaceName { get; }

    public string Intro => WorkspaceSharingText.Intro;

    public string LoadingMessage => WorkspaceSharingText.LoadingText;

    public string ShareNewConnectionsLabel => WorkspaceSharingText.ShareNewConnectionsText;

    public string ShareNewConnectionsHint => WorkspaceSharingText.ShareNewConnectionsHint;

    public string RecipientsHeading => WorkspaceSharingText.RecipientsHeading;

    public string NoRecipientsMessage => WorkspaceSharingText.NoRecipientsText;

    public string RecipientListLabel => WorkspaceSharingText.RecipientsListName;

    public string DevicesHeading => WorkspaceSharingText.AddDevicesHeading;

    public string SearchLabel => SharingText.SearchText;

    public string SearchHint => SharingText.SearchName;

    public string NoDevicesMessage => WorkspaceSharingText.NoMoreDevicesText;

    public string DeviceListLabel => SharingText.DevicesListName;

    public string NewConnectionsHeading => WorkspaceSharingText.NewConnectionsHeading;

    public string NewConnectionsHint => WorkspaceSharingText.NewConnectionsHint;

    /// <summary>
    /// Not raised when NewConnections changes; LoadAsync raises it once the list is rebuilt.
    /// </summary>
    public bool HasNewConnectionsHint => NewConnections.Count > 0;

    public string NewConnectionListLabel => WorkspaceSharingText.NewConnectionsListName;

    public string ShareAllLabel => WorkspaceSharingText.AllConnectionsText;

    public string ShareAllAutomationName => WorkspaceSharingText.AllConnectionsText;

    public string ShareNoneLabel => WorkspaceSharingText.NoConnectionsButtonText;

    public string ShareNoneAutomationName => WorkspaceSharingText.NoConnectionsButtonText;

    public string AddLabel => WorkspaceSharingText.AddText;

    public string CloseLabel => SharingText.CloseText;

    public ObservableCollection<WorkspaceRecipientRowViewModel> Recipients { get; } = [];

    /// <summary>Paired devices the Workspace is not shared with yet.</summary>
    public ObservableCollection<ShareRecipientRowViewModel> Devices { get; } = [];

    /// <summary>The default access the chosen devices are given.</summary>
    public SharingScopeRowViewModel NewDefaultAccess { get; }

    /// <summary>The Workspace's Connections, each shared with the chosen devices or not.</summary>
    public ObservableCollection<SharingScopeRowViewModel> NewConnections { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoRecipients), nameof(HasNoDevices))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial bool ShareNewConnections { get; set; }

    /// <summary>
    /// These are derived from the collections and raised by hand at the end of LoadAsync, because
    /// the collections do not raise them.
    /// </summary>
    public bool HasNoRecipients => !IsLoading && Recipients.Count == 0;

    public bool HasNoDevices => !IsLoading && Devices.Count == 0;

    public bool HasSelectedDevices => Devices.Any(row => row.IsSelected);

    [ObservableProperty]
    public partial string? Failure { get; private set; }

    [ObservableProperty]
    public partial string? Status { get; private set; }

    /// <summary>Whether sharing changed while the window was open.</summary>
    public bool HasChangedSharing { get; private set; }

    /// <summary>The name a Connection is listed under.</summary>
    public static string LabelOf(ConnectionSummary connection)
        => ConnectionName.LabelFor(connection.Name, connection.ProviderType, connection.RootPath);

    /// <summary>Gives every row <paramref name="role"/>; null leaves them not shared.</summary>
    public static void SetAll(IEnumerable<SharingScopeRowViewModel> rows, SharingRole? role)
    {
        // A role that no option of the row offers leaves that row's selection as it was. A null
        // role matches only an option whose Role is null.
        foreach (var row in rows)
            row.SelectedRole = row.RoleOptions.FirstOrDefault(option => option.Role == role) ?? row.SelectedRole;
    }

    /// <summary>Reads who the Workspace is shared with and who it could be, then looks for them on this network.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        try
        {
            // Both reads finish before anything is changed, so if either one throws, the previous
            // lists stay on screen.
            var state = await _sharing.LoadAsync(_workspaceId, cancellationToken).ConfigureAwait(true);
            var devices = await _sharing.Offers.ListDevicesAsync(cancellationToken).ConfigureAwait(true);
            _loading = true;
            ShareNewConnections = state.SharesNewConnections;
            _loading = false;

            // Every load rebuilds the rows, so the result texts and unsaved choices of the
            // previous rows are dropped.
            Recipients.Clear();
            foreach (var recipient in state.Recipients)
                Recipients.Add(new WorkspaceRecipientRowViewModel(_workspaceId, recipient, state.Connections, SaveAsync, RemoveAsync));

            Devices.Clear();
            // Devices that are already recipients are left out by DeviceId, so a device appears in
            // only one of the two lists.
            foreach (var device in devices.Where(device => state.Recipients.All(recipient => recipient.Device.DeviceId != device.DeviceId)))
            {
                var row = new ShareRecipientRowViewModel(device);
                row.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(ShareRecipientRowViewModel.IsSelected))
                        OnPropertyChanged(nameof(HasSelectedDevices));
                };
                Devices.Add(row);
            }

            NewConnections.Clear();
            foreach (var connection in state.Connections)
                NewConnections.Add(SharingScopeRowViewModel.ForWorkspaceConnection(connection.Id, LabelOf(connection), SharingRole.SameAsWorkspace));
            // Cleared only after a successful load. A failed load replaces it in the catch block.
            Failure = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Who a Workspace is shared with could not be read");
            Failure = WorkspaceSharingText.LoadFailedText;
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(HasNoRecipients));
            OnPropertyChanged(nameof(HasNoDevices));
            OnPropertyChanged(nameof(HasSelectedDevices));
            OnPropertyChanged(nameof(HasNewConnectionsHint));
        }

        // This still runs after a failed load, against whatever Devices then holds.
        await SearchAsync().ConfigureAwait(true);
    }

    /// <summary>Stops looking for devices, as the window closes.</summary>
    public void StopProbing() => _probing.Cancel();

    /// <summary>
    /// The handler is async void, so every exception is caught inside it. If the change fails, the
    /// toggle keeps the new value and only Failure reports it.
    /// </summary>
    async partial void OnShareNewConnectionsChanged(bool value)
    {
        if (_loading)
            return;
        try
        {
            await _sharing.SetSharesNewConnectionsAsync(_workspaceId, value).ConfigureAwait(true);
            HasChangedSharing = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sharing a Workspace's new Connections automatically could not be changed");
            Failure = SharingText.SaveFailedText;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Cancelling the previous probe stops its late answers from overwriting the new ones.
        // Every row is first reset to null, meaning not known yet.
        _probing.Cancel();
        _probing = new CancellationTokenSource();
        var token = _probing.Token;
        // The list is copied, so a reload that clears Devices while probes are running does not
        // disturb the loop. Rows removed that way are still updated but no longer shown.
        await Task.WhenAll(Devices.ToList().Select(async row =>
        {
            row.IsOnNetwork = null;
            try
            {
                // Only cancellation is swallowed; any other failure of a probe propagates out of
                // WhenAll.
                row.IsOnNetwork = await _sharing.Offers.IsReachableAsync(row.Device, token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }
        })).ConfigureAwait(true);
    }

    /// <summary>
    /// New connections take the device's workspace-wide access here, not the ReadWrite that the
    /// recipient rows' Share all gives.
    /// </summary>
    [RelayCommand]
    private void ShareAll() => SetAll(NewConnections, SharingRole.SameAsWorkspace);

    [RelayCommand]
    private void ShareNone() => SetAll(NewConnections, null);

    /// <summary>Shares the Workspace with every chosen device.</summary>
    [RelayCommand]
    private async Task AddAsync()
    {
        var chosen = Devices.Where(row => row.IsSelected).Select(row => row.Device).ToList();
        Failure = null;
        if (chosen.Count == 0)
        {
            Failure = SharingText.SelectDevicesText;
            return;
        }

        // No request is sent when there is no role or no permission.
        if (NewDefaultAccess.SelectedRole?.Role is not { } role || NewDefaultAccess.SelectedPermissions == SharingPermissions.None)
        {
            Failure = SharingText.CustomNeedsPermissionText;
            return;
        }

        try
        {
            var deliveries = await _sharing.ShareAsync(_workspaceId, chosen, role, NewDefaultAccess.CustomPermissions,
                [.. NewConnections.Select(AccessOf)]).ConfigureAwait(true);
            var reached = deliveries.Count(delivery => delivery.Delivered);
            // For example, 3 of 4 delivered gives SharedResultFor(3, 4). An empty delivery list
            // counts as all reached, because 0 equals 0.
            Status = reached == deliveries.Count ? SharingText.SharedAllText : SharingText.SharedResultFor(reached, deliveries.Count);
            HasChangedSharing = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A Workspace could not be shared with paired devices");
            Failure = SharingText.ShareFailedText;
            // Returning without a reload keeps the chosen devices and connection choices, so the
            // share can be retried.
            return;
        }

        // The reload moves the newly shared devices from Devices into Recipients. Status is kept,
        // because LoadAsync does not touch it.
        await LoadAsync().ConfigureAwait(true);
    }

    private async Task SaveAsync(WorkspaceRecipientRowViewModel row)
    {
        if (row.DefaultAccess.SelectedRole?.Role is not { } role || row.DefaultAccess.SelectedPermissions == SharingPermissions.None)
        {
            row.ShowResult(SharingText.CustomNeedsPermissionText, failed: true);
            return;
        }

        row.IsBusy = true;
        try
        {
            var delivery = await _sharing.ChangeAsync(_workspaceId, row.Recipient.Device, role,
                row.DefaultAccess.CustomPermissions, [.. row.Connections.Select(AccessOf)]).ConfigureAwait(true);
            // Rows are marked saved only after ChangeAsync returns without throwing.
            row.DefaultAccess.MarkSaved();
            foreach (var connection in row.Connections)
                connection.MarkSaved();
            // An undelivered change still counts as saved; only the wording differs.
            row.ShowResult(delivery.Delivered ? SharingText.DeliveredText : SharingText.WaitingText, failed: false);
            HasChangedSharing = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A Workspace's sharing with a paired device could not be changed");
            row.ShowResult(SharingText.SaveFailedText, failed: true);
        }
        finally
        {
            row.IsBusy = false;
        }
    }

    private async Task RemoveAsync(WorkspaceRecipientRowViewModel row)
    {
        // The row is not marked busy while the dialog is open. Declining changes nothing.
        if (!await _confirmRemove(row.Name).ConfigureAwait(true))
            return;

        row.IsBusy = true;
        try
        {
            await _sharing.RemoveRecipientAsync(_workspaceId, row.Recipient.Device).ConfigureAwait(true);
            HasChangedSharing = true;
            Status = WorkspaceSharingText.RemovedText;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A Workspace could not stop being shared with a paired device");
            row.ShowResult(SharingText.SaveFailedText, failed: true);
            // Cleared here only on failure. On success the reload replaces this row, so its flag
            // is never read again.
            row.IsBusy = false;
            return;
        }

        await LoadAsync().ConfigureAwait(true);
    }

    private static WorkspaceConnectionAccess AccessOf(SharingScopeRowViewModel row)
        => new(row.Id, row.SelectedRole?.Role, row.CustomPermissions);
}
