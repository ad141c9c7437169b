namespace Allalin.UI.ViewModels;

using System.Net;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.Security;
using Allalin.UI.Localization;

/// <summary>One Allalin device found on the local network, listed on the Devices page under "Nearby devices".</summary>
public sealed partial class NearbyDeviceRowViewModel : ViewModelBase
{
    private readonly Func<NearbyDeviceRowViewModel, Task> _pair;

    /// <summary>Creates the view-model around one discovered device.</summary>
    /// <param name="device">The device to show.</param>
    /// <param name="pair">Pairs this computer with the device.</param>
    public NearbyDeviceRowViewModel(LanDevice device, Func<NearbyDeviceRowViewModel, Task> pair)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(pair);

        Device = device;
        _pair = pair;
    }

    /// <summary>The whole announcement this row was built from.</summary>
    public LanDevice Device { get; }

    /// <summary>The device's name, as it announces itself.</summary>
    public string Name => DevicePairingText.NameOrUnnamed(Device.Name);

    /// <summary>
    /// The endpoints pairing should try, one for each advertised address.
    /// </summary>
    public IReadOnlyList<IPEndPoint> Endpoints =>
        [
            ..Device.Addresses.Select(address => new IPEndPoint(address, Device.Port)),
        ];

    /// <summary>The button that asks to pair with this device.</summary>
    public string PairText => DevicePairingText.PairText;

    /// <summary>The name for screen readers, on the button that asks to pair with this device.</summary>
    public string PairName => DevicePairingText.PairNameFor(Device.Name);

    /// <summary>
    /// Asks to pair with this device.
    /// </summary>
    /// <returns>A task that completes once the other device has accepted, declined, or the attempt failed.</returns>
    [RelayCommand]
    private Task Pair() => _pair(this);
}
