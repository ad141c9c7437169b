using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Lets the Device a Connection is shared by review which paired devices are reached
/// with it — each with its own access and invitation — and change or stop that
/// (Req 6.1.x, 6.1.4-6.1.5, 7.4.x).
/// </summary>
public sealed partial class ManageConnectionSharingViewModel : ViewModelBase
{
    private readonly Guid _connectionId;
    private readonly ConnectionSharingService _sharing;
    private readonly Func<string, Task<bool>> _confirmStop;
    private readonly ILogger _logger;

    public ManageConnectionSharingViewModel(
        Guid connectionId,
        string connectionLabel,
        ConnectionSharingService sharing,
        Func<string, Task<bool>> confirmStop,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(connectionLabel);
        ArgumentNullException.ThrowIfNull(sharing);
        ArgumentNullException.ThrowIfNull(confirmStop);
        ArgumentNullException.ThrowIfNull(logger);
        _connectionId = connectionId;
        ConnectionLabel = connectionLabel;
        _sharing = sharing;
        _confirmStop = confirmStop;
        _logger = logger;
    }

    /// <summary>The title that names the sheet (Req 7.4.1).</summary>
    public static string Title => SharingText.ManageTitle;

    /// <summary>Which Connection is being managed.</summary>
    public Guid ConnectionId => _connectionId;

    /// <summary>The Connection's name, for the screen reader's names.</summary>
    public string ConnectionLabel { get; }

    /// <summary>The text under the title.</summary>
    public string IntroText => SharingText.ManageIntro;

    /// <summary>The list of recipients' accessible name (Req 7.4.4).</summary>
    public string RecipientsListName => SharingText.RecipientsListName;

    /// <summary>The legend over the controls when nothing is shared.</summary>
    public string NotSharedText => SharingText.NotSharedText;

    /// <summary>The text while the list loads.</summary>
    public string LoadingText => SharingText.LoadingText;

    /// <summary>The button that closes the sheet.</summary>
    public string CloseText => SharingText.CloseText;

    /// <summary>The reached devices, each a row of its own.</summary>
    public ObservableCollection<ConnectionRecipientRowViewModel> Recipients { get; } = new();

    /// <summary>True while the list is being read (Req 7.4.1).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoRecipients))]
    public partial bool IsLoading { get; private set; }

    /// <summary>True when the Connection is shared with no devices (Req 7.4.1).</summary>
    public bool HasNoRecipients => !IsLoading && FailureMessage is null && Recipients.Count == 0;

    /// <summary>What could not be done (Req 7.4.3).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoRecipients))]
    public partial string? FailureMessage { get; private set; }

    /// <summary>What the most recent change produced (Req 7.4.2).</summary>
    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    /// <summary>True when sharing changed since the screen opened (Req 7.4.6).</summary>
    public bool HasChangedSharing { get; private set; }

    /// <summary>Reads the recipients from the key store.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        FailureMessage = null;
        try
        {
            IReadOnlyList<ConnectionRecipient> recipients = await _sharing
                .ListRecipientsAsync(_connectionId, cancellationToken);
            // The list is cleared only after the read succeeds, so the old rows stay on screen
            // while loading. A failure clears them explicitly, so stale rows never sit beside the
            // failure message.
            Recipients.Clear();
            foreach (ConnectionRecipient recipient in recipients)
            {
                Recipients.Add(new ConnectionRecipientRowViewModel(
                    _connectionId,
                    ConnectionLabel,
                    recipient,
                    SaveAsync,
                    ResendAsync,
                    StopAsync));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The devices a Connection is shared with could not be read");
            Recipients.Clear();
            FailureMessage = SharingText.LoadFailedText;
        }
        finally
        {
            IsLoading = false;
            // HasNoRecipients also depends on Recipients.Count, which raises no notification of
            // its own. Raising it here after every load keeps the empty-state legend in step.
            OnPropertyChanged(nameof(HasNoRecipients));
        }
    }

    /// <summary>Changes the device's access (Req 6.1.4).</summary>
    internal async Task SaveAsync(ConnectionRecipientRowViewModel row)
    {
        SharingRole role;
        // Access is kept only when a role is picked and the permission set is non-zero. Anything
        // else, such as a custom role with every permission cleared, is refused on the row and the
        // service is never called.
        if (row.Access.SelectedRole.Role is { } chosen && row.Access.SelectedPermissions != 0)
        {
            role = chosen;
        }
        else
        {
            row.ShowResult(SharingText.CustomNeedsPermissionText, failed: true);
            return;
        }
        await ActAsync(row, async () =>
        {
            SharingDelivery delivery = await _sharing.ChangeAsync(
                _connectionId,
                row.Recipient.Device,
                role,
                row.Access.CustomPermissions);
            row.ShowResult(
                delivery.Delivered ? SharingText.DeliveredText : SharingText.WaitingText,
                failed: false);
        });
    }

    /// <summary>Sends the invitation again (Req 6.1.5).</summary>
    internal Task ResendAsync(ConnectionRecipientRowViewModel row) =>
        ActAsync(row, async () =>
        {
            SharingDelivery delivery = await _sharing.ResendAsync(
                _connectionId,
                row.Recipient.Device);
            row.ShowResult(
                delivery.Delivered ? SharingText.DeliveredText : SharingText.WaitingText,
                failed: false);
        });

    /// <summary>Stops reaching the device (Req 6.1.5).</summary>
    internal async Task StopAsync(ConnectionRecipientRowViewModel row)
    {
        // The confirmation receives the row's display name, which becomes "unnamed" text when the
        // device has no name. Declining leaves the row untouched and its earlier result still
        // showing.
        if (!await _confirmStop(row.Name))
        {
            return;
        }
        await ActAsync(row, async () =>
        {
            await _sharing.StopSharingAsync(_connectionId, row.Recipient.Device);
            row.ShowResult(SharingText.StoppedText, failed: false);
        });
    }

    /// <summary>
    /// Shared by Save, Resend and Stop. The row's own IsBusy flag lets only one change run per row
    /// at a time, and a second call returns at once with no effect. Other rows can still act while
    /// this one is busy.
    /// </summary>
    private async Task ActAsync(
        ConnectionRecipientRowViewModel row,
        Func<Task> act)
    {
        if (row.IsBusy)
        {
            return;
        }
        row.IsBusy = true;
        // Clearing this here means a stop message from an earlier action does not linger once
        // another change starts.
        StatusMessage = null;
        try
        {
            await act();
            // This is set before the reload, so a failure while reading the list still leaves the
            // change recorded. The reload itself never throws except on cancellation, because
            // LoadAsync catches everything else.
            HasChangedSharing = true;
            // Reloading replaces every row object, so the row passed in is no longer in Recipients
            // once this returns. Its result has to be copied onto the new row for the same device,
            // or it would never be seen.
            await LoadAsync();
            ConnectionRecipientRowViewModel? updated = Recipients.FirstOrDefault(
                candidate => candidate.Recipient.Device.DeviceId == row.Recipient.Device.DeviceId);
            // If the device is gone from the reloaded list, as after Stop, there is no row left to
            // hold the result. It moves to the sheet-wide StatusMessage instead.
            if (updated is null)
            {
                StatusMessage = row.ResultText;
            }
            else
            {
                // The reload runs after act has finished, so ResultText has already been set by
                // act here. A successful act always calls ShowResult before this point.
                updated.ShowResult(row.ResultText!, row.HasFailed);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sharing a Connection with a paired device could not be changed");
            // A failed action keeps the row as it was, with no reload. The specific error goes
            // only to the log, and the row shows one general failure text.
            row.ShowResult(SharingText.SaveFailedText, failed: true);
        }
        finally
        {
            row.IsBusy = false;
        }
    }
}

/// <summary>
/// One device a Connection is shared with, with that device's access and its own way
/// of changing or stopping it (Req 6.1.x).
/// </summary>
public sealed class ConnectionRecipientRowViewModel : ViewModelBase
{
    private readonly Func<ConnectionRecipientRowViewModel, Task> _save;
    private readonly Func<ConnectionRecipientRowViewModel, Task> _resend;
    private readonly Func<ConnectionRecipientRowViewModel, Task> _stop;
    private string? _resultText;
    private bool _hasFailed;
    private bool _isBusy;

    public ConnectionRecipientRowViewModel(
        Guid connectionId,
        string connectionLabel,
        ConnectionRecipient recipient,
        Func<ConnectionRecipientRowViewModel, Task> save,
        Func<ConnectionRecipientRowViewModel, Task> resend,
        Func<ConnectionRecipientRowViewModel, Task> stop)
    {
        ArgumentNullException.ThrowIfNull(recipient);
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(resend);
        ArgumentNullException.ThrowIfNull(stop);
        Recipient = recipient;
        _save = save;
        _resend = resend;
        _stop = stop;
        // Name is read here, so Recipient must already be assigned above. Otherwise Name would
        // dereference null.
        Access = SharingScopeRowViewModel.ForWorkspaceConnection(
            connectionId,
            Name,
            recipient.Role,
            recipient.Permissions);
        // The commands run through the owning sheet's callbacks with this row. CanExecute only
        // checks IsBusy, and the IsBusy setter re-raises it for all three commands.
        SaveCommand = new AsyncRelayCommand(() => _save(this), () => !IsBusy);
        ResendCommand = new AsyncRelayCommand(() => _resend(this), () => !IsBusy);
        StopCommand = new AsyncRelayCommand(() => _stop(this), () => !IsBusy);
    }

    /// <summary>The recipient row this presents.</summary>
    public ConnectionRecipient Recipient { get; }

    /// <summary>How the device accesses the Connection (Req 7.4.2).</summary>
    public SharingScopeRowViewModel Access { get; }

    /// <summary>The device's name (Req 7.4.2).</summary>
    public string Name => DevicePairingText.NameOrUnnamed(Recipient.Device.Name);

    /// <summary>True when the device is reached through a Workspace (Req 7.4.2).</summary>
    public bool IsThroughWorkspace => Recipient.IsThroughWorkspace;

    /// <summary>The note on a device reached through a Workspace (Req 7.4.2).</summary>
    public string ThroughWorkspaceText => SharingText.ThroughWorkspaceText;

    /// <summary>The device's invitation's state (Req 7.4.2).</summary>
    public string InvitationText
    {
        get
        {
            SharingInvitation? invitation = Recipient.Invitation;
            // The order of the arms matters. Accepted and Declined win over expiry, so an
            // accepted invitation never reads as expired. A Delivered invitation with no delivery
            // time shows the plain delivered text, and every other state reads as waiting.
            return (invitation is not null) switch
            {
                false => SharingText.NoInvitationText,
                _ when invitation!.State == SharingInvitationState.Accepted =>
                    SharingText.InvitationAcceptedText,
                _ when invitation!.State == SharingInvitationState.Declined =>
                    SharingText.InvitationDeclinedText,
                _ when Recipient.IsInvitationExpired =>
                    SharingText.InvitationExpiredText,
                _ when invitation!.State == SharingInvitationState.Delivered &&
                       invitation.DeliveredAtUtcTicks is { } at =>
                    $"{SharingText.InvitationDeliveredText} · {new DateTimeOffset(at, TimeSpan.Zero).ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)}",
                _ when invitation!.State == SharingInvitationState.Delivered =>
                    SharingText.InvitationDeliveredText,
                _ => SharingText.InvitationWaitingText
            };
        }
    }

    /// <summary>The button that keeps the new access (Req 7.4.2).</summary>
    public string SaveText => SharingText.SaveText;

    /// <summary>The button that sends the invitation again.</summary>
    public string ResendText => SharingText.ResendText;

    /// <summary>The button that stops reaching the device.</summary>
    public string StopText => SharingText.StopText;

    /// <summary>The accessible name of the Save button (Req 7.4.4).</summary>
    public string SaveName => SharingText.SaveNameFor(Name);

    /// <summary>The accessible name of the Resend button (Req 7.4.4).</summary>
    public string ResendName => SharingText.ResendNameFor(Name);

    /// <summary>The accessible name of the Stop button (Req 7.4.4).</summary>
    public string StopName => SharingText.StopNameFor(Name);

    /// <summary>The command that changes the device's access (Req 6.1.4).</summary>
    public IAsyncRelayCommand SaveCommand { get; }

    /// <summary>The command that sends the invitation again (Req 6.1.5).</summary>
    public IAsyncRelayCommand ResendCommand { get; }

    /// <summary>The command that stops reaching the device (Req 6.1.5).</summary>
    public IAsyncRelayCommand StopCommand { get; }

    /// <summary>What the most recent change produced (Req 7.4.3).</summary>
    public string? ResultText
    {
        get => _resultText;
        private set
        {
            // HasResult is derived from ResultText, so it is raised only when the text actually
            // changes.
            if (SetProperty(ref _resultText, value))
            {
                OnPropertyChanged(nameof(HasResult));
            }
        }
    }

    /// <summary>True while a change has a result to present (Req 7.4.3).</summary>
    public bool HasResult => ResultText is not null;

    /// <summary>True when the change could not be done (Req 7.4.3).</summary>
    public bool HasFailed
    {
        get => _hasFailed;
        private set => SetProperty(ref _hasFailed, value);
    }

    /// <summary>True while a change is in progress (Req 7.4.2).</summary>
    public bool IsBusy
    {
        get => _isBusy;
        internal set
        {
            // SetProperty returns false when the value is unchanged, so CanExecute is re-raised
            // only on a real change.
            if (SetProperty(ref _isBusy, value))
            {
                SaveCommand.NotifyCanExecuteChanged();
                ResendCommand.NotifyCanExecuteChanged();
                StopCommand.NotifyCanExecuteChanged();
            }
        }
    }

    internal void ShowResult(string text, bool failed)
    {
        // The text is set before the flag, so a listener on ResultText sees the previous HasFailed
        // for a moment.
        ResultText = text;
        HasFailed = failed;
    }
}
