/*
 * Offers one Connection to the chosen paired devices. LoadAsync rebuilds the device rows, marks
 * those already holding the Connection, then probes whether each is reachable. SendAsync shares
 * with the selected rows, using the role and permissions of the single Access picker. Each search
 * swaps in a new CancellationTokenSource, so StopProbing cancels only the current round.
 */
namespace Allalin.UI.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;

/// <summary>Shares one Connection with the paired devices chosen, each offered the same access.</summary>
public sealed partial class ShareConnectionViewModel : ViewModelBase
{
    private readonly Guid _connectionId;
    private readonly ConnectionSharingService _sharing;
    private readonly ILogger _logger;
    /// <summary>
    /// Replaced by each search, never reset, so it always holds the current round's token.
    /// </summary>
    private CancellationTokenSource _probing = new();

    public ShareConnectionViewModel(Guid connectionId, string connectionLabel, ConnectionSharingService sharing, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(connectionLabel);
        ArgumentNullException.ThrowIfNull(sharing);
        ArgumentNullException.ThrowIfNull(logger);
        _connectionId = connectionId;
        ConnectionDisplayName = connectionLabel;
        _sharing = sharing;
        _logger = logger;
        // Starts the one access picker at the workspace default with the read-only role; every
        // chosen device receives this same access.
        Access = SharingScopeRowViewModel.ForWorkspaceDefault(connectionId, connectionLabel, SharingRole.ReadOnly);
    }

    public static string Title => SharingText.ShareTitle;

    /// <summary>The connection being shared.</summary>
    public Guid ConnectionId => _connectionId;

    public string ConnectionDisplayName { get; }

    public string DiscoveryIntroText => SharingText.ShareIntro;

    public string DevicesHeaderText => SharingText.DevicesHeading;

    public string SearchButtonText => SharingText.SearchText;

    public string SearchButtonToolTip => SharingText.SearchName;

    public string LoadingDevicesText => SharingText.LoadingText;

    public string DevicesEmptyText => SharingText.NoPairedDevicesText;

    public string DeviceListAutomationName => SharingText.DevicesListName;

    public string DeviceAccessTitle => SharingText.AccessHeading;

    public string CloseLabel => SharingText.CloseText;

    public string SendLabel => SharingText.SendText;

    public ObservableCollection<ShareRecipientRowViewModel> VisibleDevices { get; } = [];

    /// <summary>The access every chosen device is offered.</summary>
    public SharingScopeRowViewModel Access { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoVisibleDevices))]
    public partial bool IsLoadingDevices { get; private set; }

    public bool HasNoVisibleDevices => !IsLoadingDevices && VisibleDevices.Count == 0;

    /// <summary>Whether at least one device is chosen, which is when its access is asked for.</summary>
    public bool IsSelectedDevice => VisibleDevices.Any(row => row.IsSelected);

    [ObservableProperty]
    public partial string? FailureMessage { get; private set; }

    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    /// <summary>Whether the Connection was shared while the window was open.</summary>
    public bool HasShared { get; private set; }

    /// <summary>Lists the paired devices, then looks for each on this network.</summary>
    public async Task LoadAsync()
    {
        IsLoadingDevices = true;
        try
        {
            var devices = await _sharing.ListDevicesAsync().ConfigureAwait(true);
            // Both lists are read before the rows are cleared, so if either read fails the earlier
            // rows stay in place.
            var recipients = await _sharing.ListRecipientsAsync(_connectionId).ConfigureAwait(true);
            VisibleDevices.Clear();
            foreach (var device in devices)
            {
                // Matches rows by DeviceId, taking the first match. A device that is already a
                // recipient gets a hint naming its current role; the others get none.
                var recipient = recipients.FirstOrDefault(candidate => candidate.Device.DeviceId == device.DeviceId);
                var row = new ShareRecipientRowViewModel(device,
                    recipient is null ? null : SharingText.AlreadySharedFor(SharingText.RoleText(recipient.Role)));
                // IsSelectedDevice is computed from all the rows, so each row's IsSelected change
                // is passed on here; otherwise the access section would not follow the checkboxes.
                row.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(ShareRecipientRowViewModel.IsSelected))
                        OnPropertyChanged(nameof(IsSelectedDevice));
                };
                VisibleDevices.Add(row);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The paired devices could not be read to share a Connection");
            // The failure is shown, not thrown. Rows added before it stay, and the search below
            // still runs over them.
            FailureMessage = SharingText.LoadFailedText;
        }
        finally
        {
            IsLoadingDevices = false;
            OnPropertyChanged(nameof(HasNoVisibleDevices));
        }

        await SearchForDevicesAsync().ConfigureAwait(true);
    }

    /// <summary>Stops looking for devices, as the window closes.</summary>
    public void StopProbing() => _probing.Cancel();

    /// <summary>Looks for every listed device on this network again.</summary>
    [RelayCommand]
    private async Task SearchForDevicesAsync()
    {
        // The previous round is cancelled before the rows are reset, so its probes stop writing
        // results into this round.
        _probing.Cancel();
        _probing = new CancellationTokenSource();
        var token = _probing.Token;
        foreach (var row in VisibleDevices)
            row.IsOnNetwork = null;
        // Probes a snapshot of the rows, so changes to the collection during the awaits cannot
        // break the enumeration. All probes run at once and share one token.
        await Task.WhenAll(VisibleDevices.ToList().Select(async row =>
        {
            try
            {
                // Resumes on the captured context, so the row raises its change there. A cancelled
                // probe leaves the value null, which shows as "checking".
                row.IsOnNetwork = await _sharing.IsReachableAsync(row.Device, token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }
        })).ConfigureAwait(true);
    }

    /// <summary>Shares the Connection with every chosen device.</summary>
    [RelayCommand]
    private async Task SendAsync()
    {
        var chosen = VisibleDevices.Where(row => row.IsSelected).ToList();
        FailureMessage = null;
        if (chosen.Count == 0)
        {
            FailureMessage = SharingText.SelectDevicesText;
            return;
        }

        // Refuses when no role option is picked, when the picked option's Role is null, or when
        // the picked permissions come to None.
        if (Access.SelectedRole?.Role is not { } role || Access.SelectedPermissions == SharingPermissions.None)
        {
            FailureMessage = SharingText.CustomNeedsPermissionText;
            return;
        }

        StatusMessage = SharingText.SendingText;
        try
        {
            var deliveries = await _sharing.ShareAsync(_connectionId, [.. chosen.Select(row => row.Device)], role,
                Access.CustomPermissions).ConfigureAwait(true);
            foreach (var row in chosen)
            {
                // A device missing from the deliveries counts as undelivered. For example, with
                // three chosen and two delivered, two rows read delivered and one reads waiting.
                var delivered = deliveries.FirstOrDefault(delivery => delivery.DeviceId == row.Device.DeviceId)?.Delivered == true;
                row.SendStatusText = delivered ? SharingText.DeliveredText : SharingText.WaitingText;
            }

            var reached = deliveries.Count(delivery => delivery.Delivered);
            // With that example, reached is 2 of 3, so SharedResultFor(2, 3) is shown. Equal
            // counts, including an empty list, show the all-shared text.
            StatusMessage = reached == deliveries.Count
                ? SharingText.SharedAllText
                : SharingText.SharedResultFor(reached, deliveries.Count);
            HasShared = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A Connection could not be shared with paired devices");
            // Clears the sending text so only the failure shows; HasShared stays false.
            StatusMessage = null;
            FailureMessage = SharingText.ShareFailedText;
        }
    }
}
