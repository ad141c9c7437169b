namespace Allalin.UI.ViewModels;

using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Security;
using Allalin.UI.Localization;

/// <summary>One paired device: a row with a remove button, used by the Devices page.</summary>
public sealed partial class TrustedDeviceRowViewModel : ViewModelBase
{
    private readonly Func<TrustedDeviceRowViewModel, Task> _remove;
    private readonly Func<TrustedDevice, DeviceSharingPermissionsViewModel>? _openPermissions;
    private DeviceSharingPermissionsViewModel? _sharing;

    /// <summary>Creates the view-model around one paired device.</summary>
    /// <param name="device">The device to show.</param>
    /// <param name="remove">Removes this device from the trusted list, after asking the user to confirm.</param>
    /// <param name="openPermissions">Builds the sharing-permissions panel for a device, or <see langword="null"/> when it is unavailable.</param>
    public TrustedDeviceRowViewModel(
        TrustedDevice device,
        Func<TrustedDeviceRowViewModel, Task> remove,
        Func<TrustedDevice, DeviceSharingPermissionsViewModel>? openPermissions = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(remove);

        Device = device;
        _remove = remove;
        _openPermissions = openPermissions;
    }

    /// <summary>Whether this device's sharing permissions can be looked at and changed.</summary>
    public bool CanShare => _openPermissions is not null;

    /// <summary>The open sharing-permissions panel, or <see langword="null"/> when it is closed.</summary>
    public DeviceSharingPermissionsViewModel? Sharing
    {
        get => _sharing;
        private set
        {
            // IsSharingExpanded is derived from Sharing, so it is notified only when the
            // panel actually changes.
            if (SetProperty(ref _sharing, value))
            {
                OnPropertyChanged(nameof(IsSharingExpanded));
            }
        }
    }

    /// <summary>Whether the permissions panel is shown under this row.</summary>
    public bool IsSharingExpanded => Sharing is not null;

    /// <summary>The link that opens this device's sharing permissions, and closes them again.</summary>
    public string SharingToggleLabel => SharingPermissionsText.PermissionsText;

    /// <summary>The name for screen readers, on the link that opens this device's sharing permissions.</summary>
    public string SharingToggleAccessibleName => SharingPermissionsText.PermissionsNameFor(Title);

    /// <summary>
    /// Completed once the open permissions panel has been read, or <see langword="null"/> when the panel is closed.
    /// </summary>
    public Task? PermissionsLoading { get; private set; }

    /// <summary>The device this row shows.</summary>
    public TrustedDevice Device { get; }

    /// <summary>The name of the device.</summary>
    public string Title => DevicePairingText.NameOrUnnamed(Device.Name);

    /// <summary>The device's fingerprint, shown in full so the two ends of a pairing can be compared by hand.</summary>
    public string Detail => Device.Fingerprint;

    /// <summary>The date the device was paired, in the local culture.</summary>
    public string Subtitle => DevicePairingText.PairedOnFor(
        Device.PairedAt.ToLocalTime().ToString("d", CultureInfo.CurrentCulture));

    /// <summary>The label on the remove button.</summary>
    public string ActionLabel => DevicePairingText.RemoveText;

    /// <summary>The name for screen readers, on the remove button.</summary>
    public string ActionAccessibleName => DevicePairingText.RemoveNameFor(Device.Name);

    /// <summary>The whole row read as one sentence, for people who do not scan each control one by one.</summary>
    public string AccessibleName => $"{Title}, {Subtitle}, {Detail}";

    /// <summary>Removes this device from the trusted list after confirmation.</summary>
    /// <returns>A task that completes once the device has been removed, or the removal was declined or failed.</returns>
    [RelayCommand]
    private Task Action() => _remove(this);

    /// <summary>Opens this device's sharing permissions under the row, or closes them again.</summary>
    [RelayCommand(CanExecute = nameof(CanShare))]
    private void ToggleSharing()
    {
        // A second toggle closes the panel; the null check on the builder also covers a call that
        // bypasses CanExecute.
        if (Sharing is not null || _openPermissions is null)
        {
            // Dropping the panel also drops its loading task, so a view bound to
            // PermissionsLoading sees the panel as closed.
            Sharing = null;
            PermissionsLoading = null;
            return;
        }

        // A new panel is built on every opening, so its contents are read fresh each time.
        var panel = _openPermissions(Device);
        Sharing = panel;
        PermissionsLoading = panel.LoadAsync();
    }
}
