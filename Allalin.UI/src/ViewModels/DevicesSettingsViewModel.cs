namespace Allalin.UI.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Security;
using Allalin.UI.Localization;

/// <summary>The Devices page: devices this computer is paired with, and a search for Allalin devices on the same local network.</summary>
public sealed partial class DevicesSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly TrustedDeviceStore _trusted;
    private readonly DevicePairing _pairing;
    private readonly LanDiscovery? _discovery;
    private readonly Func<TrustedDevice, Task<bool>> _confirmRemoval;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<DevicesSettingsViewModel> _logger;
    private readonly Func<TrustedDevice, DeviceSharingPermissionsViewModel>? _permissions;
    private readonly Func<Task>? _openInvitations;
    private readonly CancellationTokenSource _closing = new();

    private static readonly TimeSpan SearchTime = TimeSpan.FromSeconds(3);

    /// <summary>Paired devices, as the store lists them.</summary>
    public ObservableCollection<TrustedDeviceRowViewModel> Devices { get; } = [];

    /// <summary>Compatible Allalin devices currently seen on the network.</summary>
    public ObservableCollection<NearbyDeviceRowViewModel> Nearby { get; } = [];

    /// <summary>Creates the view-model.</summary>
    /// <param name="trusted">Paired devices.</param>
    /// <param name="pairing">Starts pairing.</param>
    /// <param name="discovery">Local-network discovery, or <see langword="null"/> when it is unavailable.</param>
    /// <param name="confirmRemoval">Asks whether a device may be forgotten, normally by showing a confirmation dialog.</param>
    /// <param name="dispatcher">Dispatches changed notifications onto the UI thread.</param>
    /// <param name="logger">Diagnostics logger.</param>
    /// <param name="permissions">Builds the sharing-permissions panel for a paired device, or <see langword="null"/> when
    /// it is unavailable.</param>
    /// <param name="openInvitations">Opens the invitations this computer has received, or <see langword="null"/> when
    /// it is unavailable.</param>
    public DevicesSettingsViewModel(
        TrustedDeviceStore trusted,
        DevicePairing pairing,
        LanDiscovery? discovery,
        Func<TrustedDevice, Task<bool>> confirmRemoval,
        IUiDispatcher dispatcher,
        ILogger<DevicesSettingsViewModel> logger,
        Func<TrustedDevice, DeviceSharingPermissionsViewModel>? permissions = null,
        Func<Task>? openInvitations = null)
    {
        ArgumentNullException.ThrowIfNull(trusted);
        ArgumentNullException.ThrowIfNull(pairing);
        ArgumentNullException.ThrowIfNull(confirmRemoval);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);

        _trusted = trusted;
        _pairing = pairing;
        _discovery = discovery;
        _confirmRemoval = confirmRemoval;
        _dispatcher = dispatcher;
        _logger = logger;
        _permissions = permissions;
        _openInvitations = openInvitations;

        _trusted.Changed += OnTrustedChanged;
        if (_discovery is not null)
        {
            _discovery.DeviceChanged += OnNearbyChanged;
        }

        // Fills Nearby from what discovery already knows, so the list is not empty for the three
        // seconds the first search takes.
        LoadNearby();
        // Started in the constructor; callers that need the first list can await Loading.
        Loading = LoadAsync();

        // Look for what's around as soon as the page opens, rather than only on a click.
        if (_discovery is not null)
        {
            // Fire and forget: SearchAsync catches its own failures, and the constructor cannot
            // await.
            _ = SearchAsync();
        }

        RedrawWhenTheLanguageChanges();
    }

    /// <summary>Completed once the list has been read for the first time.</summary>
    public Task Loading { get; }

    /// <summary>The heading above the paired devices.</summary>
    public string Heading => DevicePairingText.PairedHeading;

    /// <summary>Explains what pairing does.</summary>
    public string Explanation => DevicePairingText.PairedExplanation;

    /// <summary>Shown when there are no paired devices.</summary>
    public string EmptyText => DevicePairingText.NoPairedDevicesText;

    /// <summary>The button that opens the invitations this computer has received.</summary>
    public string InvitationsText => SharingText.InvitationsMenuText;

    /// <summary>Whether there is any way to receive an invitation.</summary>
    public bool CanOpenInvitations => _openInvitations is not null;

    /// <summary>The heading above the devices found nearby.</summary>
    public string NearbyHeading => DevicePairingText.NearbyHeading;

    /// <summary>Explains the nearby list.</summary>
    public string NearbyExplanation => DevicePairingText.NearbyExplanation;

    /// <summary>Shown when nothing else is running Allalin nearby.</summary>
    public string NoNearbyText => DevicePairingText.NoNearbyDevicesText;

    /// <summary>The button that searches again.</summary>
    public string SearchText => DevicePairingText.SearchText;

    /// <summary>Whether discovery is running on this computer at all.</summary>
    public bool CanSearch => _discovery is not null;

    /// <summary>Whether there are no paired devices to show, after the list has been read successfully.</summary>
    public bool HasNoDevices => Devices.Count == 0 && FailureMessage is null;

    /// <summary>Whether there is nothing to show under <see cref="NearbyHeading"/>.</summary>
    public bool HasNoNearbyDevices => Nearby.Count == 0;

    /// <summary>Says why the paired devices could not be read or removed, when they could not.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoDevices))]
    public partial string? FailureMessage { get; private set; }

    /// <summary>The most recent thing that happened.</summary>
    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    /// <summary>Whether pairing is in progress.</summary>
    [ObservableProperty]
    public partial bool IsPairing { get; private set; }

    /// <summary>Reads the paired devices from the store. Safe to call again after the list may have changed.</summary>
    /// <returns>A task that completes once the list has been read.</returns>
    public async Task LoadAsync()
    {
        // Each read takes a new generation number, so a slower earlier read that finishes after a
        // later one is dropped instead of overwriting the newer list.
        var generation = ++_loadGeneration;
        IReadOnlyList<TrustedDevice> devices;
        try
        {
            devices = await _trusted.ListAsync(_closing.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The paired devices could not be read");
            // Only the newest read may clear the list and show the failure, so an old failing read
            // cannot hide a list a later read already loaded.
            if (generation == _loadGeneration)
            {
                Devices.Clear();
                FailureMessage = DevicePairingText.ListUnreadableText;
                // HasNoDevices depends on Devices.Count, which the FailureMessage notification
                // alone does not cover when the list was already empty.
                OnPropertyChanged(nameof(HasNoDevices));
            }

            return;
        }

        // After the await the page may have been disposed or a newer read started; either way this
        // result is stale and the rows stay as they are.
        if (generation != _loadGeneration || _disposed)
        {
            return;
        }

        Devices.Clear();
        foreach (var device in devices)
        {
            Devices.Add(new TrustedDeviceRowViewModel(device, RemoveAsync, _permissions));
        }

        // Clearing the failure also changes HasNoDevices, which the generated property notifies;
        // the explicit notification covers the row count changing.
        FailureMessage = null;
        OnPropertyChanged(nameof(HasNoDevices));
    }

    /// <summary>Sends a discovery announcement and listens for replies, then updates <see cref="Nearby"/>.</summary>
    /// <returns>A task that completes once the listening time has passed.</returns>
    public async Task SearchAsync()
    {
        if (_discovery is null)
        {
            return;
        }

        try
        {
            await _discovery.DiscoverAsync(SearchTime, _closing.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Searching for nearby Allalin devices failed");
        }

        // Nearby is refreshed even when the search failed, because discovery may still hold
        // devices seen before.
        if (!_disposed)
        {
            LoadNearby();
        }
    }

    /// <summary>Pairs this computer with a device found nearby.</summary>
    /// <param name="row">The device to pair with. Must still be listed in <see cref="Nearby"/>.</param>
    /// <returns>A task that completes once pairing has finished, succeeded or not.</returns>
    public async Task PairAsync(NearbyDeviceRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Only one pairing runs at a time, and a row that a refresh of Nearby has replaced is
        // ignored.
        if (_disposed || IsPairing || !Nearby.Contains(row))
        {
            return;
        }

        IsPairing = true;
        StatusMessage = DevicePairingText.PairingWithFor(row.Name);

        try
        {
            var result = await _pairing.PairAsync(row.Endpoints, _closing.Token).ConfigureAwait(true);
            StatusMessage = result.Outcome switch
            {
                DevicePairingOutcome.Trusted => DevicePairingText.PairedWithFor(result.Device!.Name.Length > 0
                    ? result.Device.Name
                    : row.Name),
                DevicePairingOutcome.DeclinedHere => DevicePairingText.DeclinedHereText,
                DevicePairingOutcome.DeclinedByPeer => DevicePairingText.DeclinedByPeerFor(row.Name),
                _ => DevicePairingText.FailureText(result.Failure ?? default, row.Device.Port),
            };
            _logger.LogInformation(
                "Pairing with a nearby device ended: {Outcome} {Failure} after trying {Tried} of {Advertised} advertised address(es)",
                result.Outcome,
                result.Failure,
                result.Attempts.Count,
                row.Endpoints.Count);
            foreach (var attempt in result.Attempts)
            {
                _logger.LogInformation(
                    "Pairing attempt to {Endpoint} did not connect: {Failure} {SocketError} after {ElapsedMs} ms",
                    attempt.Endpoint.ToString(),
                    attempt.Failure,
                    attempt.SocketError,
                    (long)attempt.Elapsed.TotalMilliseconds);
            }
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pairing with a nearby device failed");
            StatusMessage = DevicePairingText.PairFailedText;
        }
        finally
        {
            // Once disposed, the page is gone, so its properties are left alone.
            if (!_disposed)
            {
                IsPairing = false;
            }
        }

        // Reloaded whatever the outcome, since a successful pairing adds a device to the store.
        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Forgets a paired device, after the user has been asked to confirm it.
    /// </summary>
    /// <param name="row">The device to forget.</param>
    /// <returns>A task that completes once the device has been forgotten, declined, or removal failed.</returns>
    public async Task RemoveAsync(TrustedDeviceRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Confirmation is asked last, so no dialog appears for a row that is no longer listed or a
        // page that has closed.
        if (_disposed || !Devices.Contains(row) || !await _confirmRemoval(row.Device).ConfigureAwait(true))
        {
            return;
        }

        try
        {
            await _trusted.RemoveAsync(row.Device.DeviceId, _closing.Token).ConfigureAwait(true);
            _logger.LogInformation("Stopped trusting a paired device");
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A paired device could not be removed from the trusted list");
            // The list is not reloaded here, so the rows still shown match the store and only the
            // message changes.
            FailureMessage = DevicePairingText.RemoveFailedText;
            return;
        }

        // The store's Changed event may also trigger a reload; the generation check lets the
        // newest read win.
        await LoadAsync().ConfigureAwait(true);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before cancelling, so callbacks that resume after cancellation see the page as
        // closed and touch nothing.
        _disposed = true;
        _trusted.Changed -= OnTrustedChanged;
        if (_discovery is not null)
        {
            _discovery.DeviceChanged -= OnNearbyChanged;
        }

        _closing.Cancel();
        // Disposed right after cancelling; later reads of _closing.Token in methods still running
        // are guarded by _disposed checks before new awaits start.
        _closing.Dispose();
        StopRedrawingWhenTheLanguageChanges();
    }

    /// <inheritdoc/>
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();
        foreach (var device in Devices)
        {
            device.RefreshLocalizedText();
        }

        foreach (var device in Nearby)
        {
            device.RefreshLocalizedText();
        }
    }

    private int _loadGeneration;
    private bool _disposed;

    private void LoadNearby()
    {
        Nearby.Clear();
        if (_discovery is not null)
        {
            // Devices that are incompatible or announce no address are left out, since pairing
            // needs at least one endpoint.
            foreach (var device in _discovery.Devices.Where(d => d.IsCompatible && d.Addresses.Count > 0))
            {
                Nearby.Add(new NearbyDeviceRowViewModel(device, PairAsync));
            }
        }

        OnPropertyChanged(nameof(HasNoNearbyDevices));
    }

    /// <summary>
    /// Store and discovery events can arrive on any thread, so the reload is posted to the UI
    /// thread and skipped if the page closed meanwhile.
    /// </summary>
    private void OnTrustedChanged(object? sender, EventArgs args) => _dispatcher.Post(() =>
    {
        if (!_disposed)
        {
            _ = LoadAsync();
        }
    });

    private void OnNearbyChanged(object? sender, LanDeviceChangedEventArgs args) => _dispatcher.Post(() =>
    {
        if (!_disposed)
        {
            LoadNearby();
        }
    });

    [RelayCommand(CanExecute = nameof(CanOpenInvitations))]
    private Task OpenInvitations() => _openInvitations?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    private Task Search() => SearchAsync();
}
