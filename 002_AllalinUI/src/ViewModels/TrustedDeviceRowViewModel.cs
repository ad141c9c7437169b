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
    private DeviceSharingPermissionsViewModel? _permissions;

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
    public bool CanManagePermissions => _openPermissions is not null;

    /// <summary>The open sharing-permissions panel, or <see langword="null"/> when it is closed.</summary>
    public DeviceSharingPermissionsViewModel? Permissions
    {
        get => _permissions;
        private set
        {
            // IsShowingPermissions is derived from Permissions, so it is notified only when the
            // panel actually changes.
            if (SetProperty(ref _permissions, value))
            {
                OnPropertyChanged(nameof(IsShowingPermissions));
            }
        }
    }

    /// <summary>Whether the permissions panel is shown under this row.</summary>
    public bool IsShowingPermissions => Permissions is not null;

    /// <summary>The link that opens this device's sharing permissions, and closes them again.</summary>
    public string PermissionsText => SharingPermissionsText.PermissionsText;

    /// <summary>The name for screen readers, on the link that opens this device's sharing permissions.</summary>
    public string PermissionsName => SharingPermissionsText.PermissionsNameFor(Name);

    /// <summary>
    /// Completed once the open permissions panel has been read, or <see langword="null"/> when the panel is closed.
    /// </summary>
    public Task? PermissionsLoading { get; private set; }

    /// <summary>The device this row shows.</summary>
    public TrustedDevice Device { get; }

    /// <summary>The name of the device.</summary>
    public string Name => DevicePairingText.NameOrUnnamed(Device.Name);

    /// <summary>The device's fingerprint, shown in full so the two ends of a pairing can be compared by hand.</summary>
    public string Fingerprint => Device.Fingerprint;

    /// <summary>The date the device was paired, in the local culture.</summary>
    public string PairedOn => DevicePairingText.PairedOnFor(
        Device.PairedAt.ToLocalTime().ToString("d", CultureInfo.CurrentCulture));

    /// <summary>The label on the remove button.</summary>
    public string RemoveText => DevicePairingText.RemoveText;

    /// <summary>The name for screen readers, on the remove button.</summary>
    public string RemoveName => DevicePairingText.RemoveNameFor(Device.Name);

    /// <summary>The whole row read as one sentence, for people who do not scan each control one by one.</summary>
    public string AccessibleName => $"{Name}, {PairedOn}, {Fingerprint}";

    /// <summary>Removes this device from the trusted list after confirmation.</summary>
    /// <returns>A task that completes once the device has been removed, or the removal was declined or failed.</returns>
    [RelayCommand]
    private Task Remove() => _remove(this);

    /// <summary>Opens this device's sharing permissions under the row, or closes them again.</summary>
    [RelayCommand(CanExecute = nameof(CanManagePermissions))]
    private void TogglePermissions()
    {
        // A second toggle closes the panel; the null check on the builder also covers a call that
        // bypasses CanExecute.
        if (Permissions is not null || _openPermissions is null)
        {
            // Dropping the panel also drops its loading task, so a view bound to
            // PermissionsLoading sees the panel as closed.
            Permissions = null;
            PermissionsLoading = null;
            return;
        }

        // A new panel is built on every opening, so its contents are read fresh each time.
        var panel = _openPermissions(Device);
        Permissions = panel;
        PermissionsLoading = panel.LoadAsync();
    }
}
