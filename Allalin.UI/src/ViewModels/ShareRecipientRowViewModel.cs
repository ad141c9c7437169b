namespace Allalin.UI.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using Allalin.Security;

/// <summary>One paired device a Connection or Workspace can be shared with: pick it, and see whether it is on this network.</summary>
public sealed partial class ShareRecipientRowViewModel : ViewModelBase
{
    public ShareRecipientRowViewModel(TrustedDevice device, string? readinessHint = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        Device = device;
        ReadinessHint = readinessHint;
    }

    public TrustedDevice Device { get; }

    public string DisplayName => DevicePairingText.NameOrUnnamed(Device.Name);

    public string SelectionAutomationName => SharingText.ShareWithName(DisplayName);

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>Whether the device answered on this network when last looked for; null while looking.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NetworkDetailsText))]
    public partial bool? IsOnNetwork { get; set; }

    public string NetworkDetailsText => IsOnNetwork switch
    {
        true => SharingText.OnNetworkText,
        false => SharingText.NotOnNetworkText,
        null => SharingText.CheckingText,
    };

    /// <summary>What the device already has, when it has something.</summary>
    public string? ReadinessHint { get; }

    public bool HasReadinessHint => ReadinessHint is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSendStatus))]
    public partial string? SendStatusText { get; set; }

    public bool HasSendStatus => SendStatusText is not null;
}
