/*
 * Keeps drives in the file manager matched to each connection's MountAsDrive setting, mounting,
 * remounting or taking them down as needed. Calls to Request are chained through _inFlight under
 * _sync, and each link runs ApplyAsync; ApplyAsync, RemountAllAsync and UnmountAllAsync each hold
 * _gate while they work. ApplyCoreAsync chooses between taking the drive down, leaving it,
 * unmounting it to mount it again, or mounting it. MountAsync opens the provider for hints, reads
 * credentials, builds a DriveMountSpec and mounts it. _records keeps one record per mounted drive,
 * and Announce reports each outcome through Changed and, when asked, a notification.
 */
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;

namespace Allalin.UI.Drives;

/// <summary>
/// Keeps the connections marked <see cref="Connection.MountAsDrive"/> mounted as ordinary drives in the file
/// manager, and takes the drive down again when that stops being wanted or when the connection is deleted.
/// </summary>
/// <remarks>
/// <para>
/// Requests made through <see cref="Request"/> run one after another in the background, so requests for the same
/// connection never mount or unmount the same drive twice.
/// </para>
/// <para>
/// Every operation holds a single gate, so operations for different connections run one at a time as well.
/// </para>
/// </remarks>
public sealed class DriveMounts : IDisposable
{
    /// <summary>How long shutdown waits for work still in flight before exiting without it.</summary>
    public static readonly TimeSpan DefaultShutdownWait = TimeSpan.FromSeconds(10);

    private readonly ConnectionRepository _connections;
    private readonly ICredentialStore _credentials;
    private readonly ConnectionProviderFactory _providers;
    private readonly DriveMounter _mounter;
    private readonly DriveMountRecords _records;
    private readonly DriveAutostart? _autostart;
    private readonly MountDrivesCommand? _command;
    private readonly ILogger<DriveMounts> _logger;
    private readonly SystemNotifications? _notifications;
    private readonly TimeProvider _clock;
    private readonly DriveShortcuts? _shortcuts;
    private readonly string? _knownHostsFile;
    /// <summary>
    /// Count of one, so only one of ApplyAsync, RemountAllAsync and UnmountAllAsync runs at a time;
    /// Dispose does not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into the tokens of ApplyAsync and RemountAllAsync, so those
    /// stop waiting and working at shutdown; UnmountAllAsync only watches its caller's token.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Guards _inFlight and _disposed, so a request reads and replaces the tail of the chain in one
    /// step and none is queued after Dispose.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Tail of the request chain; it starts completed, so the first request runs at once.
    /// </summary>
    private Task _inFlight = Task.CompletedTask;
    private bool _disposed;

    public DriveMounts(
        ConnectionRepository connections,
        ICredentialStore credentials,
        ConnectionProviderFactory providers,
        DriveMounter mounter,
        DriveMountRecords records,
        string mountRoot,
        ILogger<DriveMounts> logger,
        DriveAutostart? autostart = null,
        MountDrivesCommand? command = null,
        SystemNotifications? notifications = null,
        TimeProvider? clock = null,
        DriveShortcuts? shortcuts = null,
        string? knownHostsFile = null)
    {
        // Optional collaborators may be null, and each use checks for that; mountRoot must not be
        // blank because every mount point is built under it.
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(mounter);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentException.ThrowIfNullOrWhiteSpace(mountRoot);
        ArgumentNullException.ThrowIfNull(logger);

        _connections = connections;
        _credentials = credentials;
        _providers = providers;
        _mounter = mounter;
        _records = records;
        MountRoot = mountRoot;
        _logger = logger;
        _autostart = autostart;
        _command = command;
        _notifications = notifications;
        // The clock is used only for the waits between retries in RemountAllAsync.
        _clock = clock ?? TimeProvider.System;
        _shortcuts = shortcuts;
        _knownHostsFile = knownHostsFile;
    }

    /// <summary>The folder that holds the per connection drive folders. Assigned once and never changed.</summary>
    public string MountRoot { get; }

    /// <summary>How many times a drive that could not be mounted at start up is tried again.</summary>
    public int RemountAttempts { get; init; } = 4;

    /// <summary>How long the first attempt waits before trying again; each later retry waits twice as long.</summary>
    public TimeSpan RemountRetryDelay { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long <see cref="Dispose"/> waits for mounts still in flight before exiting without them.
    /// </summary>
    public TimeSpan ShutdownWait { get; init; } = DefaultShutdownWait;

    /// <summary>Whether a connection to a provider is the kind mounted at all.</summary>
    public static bool Supports(ProviderType providerType)
        => Connection.CanMountAsDrive(providerType);

    /// <summary>Raised on the thread the change finished on after a drive's state has been settled.</summary>
    public event EventHandler<DriveMountChangedEventArgs>? Changed;

    // Strings shown to the user about a drive.
    public static string MountedTitle => Localization.Localized.Of("Drive mounted");
    public static string FailedTitle => Localization.Localized.Of("Drive not mounted");
    public static string NoCredentialsText => Localization.Localized.Of(
        "No credentials are stored for this connection, so its drive could not be mounted.");
    public static string UnexpectedFailureText => Localization.Localized.Of(
        "Allalin could not mount this drive. The details are in the log.");
    public static string UnmountFailedText => Localization.Localized.Of(
        "The drive could not be taken down, because something still has a file open in it or files written into it are still being uploaded.");

    /// <summary>
    /// What an argument validation failure ended up saying is wrong with a connection, without the parameter
    /// name that every validation failure appends.
    /// </summary>
    internal static string ReasonOf(Exception exception)
    {
        // Only an ArgumentException with a parameter name gets its suffix removed; for example,
        // the message "Host is required. (Parameter 'host')" with ParamName "host" gives "Host is
        // required.". Any other exception, or one with no parameter name, returns its message
        // unchanged.
        var validation = exception as ArgumentException;
        var parameter = validation?.ParamName;
        return parameter is null
            ? exception.Message
            : validation!.Message.Replace(" (Parameter '" + parameter + "')", string.Empty, StringComparison.Ordinal);
    }
    public static string UnsupportedConfigurationText(string reason)
        => Localization.Localized.Format("This connection's drive cannot be mounted: {0}", reason);

    /// <summary>The folder drives are mounted under unless another one is configured.</summary>
    public static string DefaultMountRoot
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Allalin Drives");

    /// <summary>The chain of requested operations that has not finished yet.</summary>
    internal Task OperationsInFlight
    {
        get
        {
            // Read under the lock so the caller sees the tail that the latest Request set.
            lock (_sync)
            {
                return _inFlight;
            }
        }
    }

    /// <summary>
    /// Queues bringing a connection's drive in line with its setting behind every request made before it.
    /// </summary>
    public Task Request(Guid connectionId, bool remount = false)
    {
        lock (_sync)
        {
            // After Dispose nothing is queued, and the caller gets a task that is already
            // complete.
            if (_disposed)
                return Task.CompletedTask;

            // The new task awaits the previous tail before applying, so requests run in the order
            // they were made.
            var previous = _inFlight;
            _inFlight = RunAfterAsync(previous, connectionId, remount);
            return _inFlight;
        }
    }

    /// <summary>Brings a connection's drive in line with its setting and tells the user how that went.</summary>
    public async Task<DriveMountStatus> ApplyAsync(Guid connectionId, bool remount = false, CancellationToken cancellationToken = default)
    {
        // Linking the shutdown token lets Dispose stop both the wait for the gate and the work.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
        // If this wait is cancelled it throws before the try, so the gate, which was never taken,
        // is not released.
        await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            var status = await ApplyCoreAsync(connectionId, remount, announce: true, linked.Token).ConfigureAwait(false);
            // NotRequested means the connection wants no drive and had none, so nothing changed
            // and the login item is not checked.
            if (status.State != DriveMountState.NotRequested)
            {
                // The login item follows whether any connection at all asks for a drive, not just
                // this one.
                var anything = await AnythingSetToMountAsync(linked.Token).ConfigureAwait(false);
                ReconcileAutostart(anything);
            }
            return status;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Takes down the drives no connection asks for any more and mounts every drive that is asked for, trying
    /// the ones that fail again with a growing delay.
    /// </summary>
    public async Task<IReadOnlyList<DriveMountStatus>> RemountAllAsync(CancellationToken cancellationToken = default, int? attempts = null)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
        var token = linked.Token;
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Connections that ask for a drive; records whose connection is not among them are
            // taken down first, without notifications.
            var wanted = await _connections.ListMountedConnectionsAsync(token).ConfigureAwait(false);
            var wantedIds = wanted.Select(connection => connection.Id).ToHashSet();
            var results = new Dictionary<Guid, DriveMountStatus>();

            foreach (var record in _records.All().Where(record => !wantedIds.Contains(record.ConnectionId)))
                results[record.ConnectionId] = await ApplyCoreAsync(record.ConnectionId, false, false, token).ConfigureAwait(false);

            // Each pass tries every pending drive once; only failures that may still be retried
            // carry over into the next pass.
            var pending = wanted.Select(connection => connection.Id).ToList();
            var delay = RemountRetryDelay;
            var attempt = 1;
            while (pending.Count > 0)
            {
                var failed = new List<Guid>();
                foreach (var connectionId in pending)
                {
                    // With the default of 4, attempts 1 to 3 are not last and attempt 4 is, so
                    // only the final attempt notifies the user and its failures are not retried.
                    // An attempts value below 1 counts as 1.
                    var last = attempt >= Math.Max(1, attempts ?? RemountAttempts);
                    var status = await ApplyCoreAsync(connectionId, false, last, token).ConfigureAwait(false);
                    results[connectionId] = status;
                    // An unmount that fails inside ApplyCoreAsync also returns Failed, so it is
                    // retried as well; Changed is raised on every attempt, whatever announce says.
                    if (status.State == DriveMountState.Failed && !last)
                        failed.Add(connectionId);
                }

                pending = failed;
                if (pending.Count > 0)
                {
                    _logger.LogInformation("{Count} drives could not be mounted yet; trying again in {Delay}", pending.Count, delay);
                    // With the default delay of 10 seconds, the waits are 10, 20 and 40 seconds,
                    // because delay doubles after each wait; it runs on _clock, so a replaced
                    // clock controls it.
                    await Task.Delay(delay, _clock, token).ConfigureAwait(false);
                    delay += delay;
                }
                attempt++;
            }

            // The login item is registered whenever some connection asks for a drive, even when
            // mounting it failed.
            ReconcileAutostart(wanted.Count > 0);
            // Results are keyed by connection, so each connection appears once, with the status of
            // its last attempt.
            return results.Values.ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Takes down every drive that is mounted.</summary>
    public async Task UnmountAllAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A drive that cannot be unmounted keeps its record, and no notification is shown for
            // it.
            foreach (var record in _records.All())
                await TakeDownAsync(record, false, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Marks the instance disposed, cancels running work, waits up to ShutdownWait for the chain
    /// and leaves mounted drives as they are.
    /// </summary>
    public void Dispose()
    {
        Task inFlight;
        lock (_sync)
        {
            if (_disposed)
                return;
            // Set under the lock, so any Request after this point returns a completed task instead
            // of extending the chain.
            _disposed = true;
            inFlight = _inFlight;
        }

        _shutdown.Cancel();
        try
        {
            // A timeout just returns false and is ignored; exceptions from the chain are swallowed
            // below, so shutdown goes on either way.
            inFlight.Wait(ShutdownWait);
        }
        catch (AggregateException)
        {
        }

        // Drives still recorded stay mounted after exit; Dispose only logs how many there are.
        var count = _records.All().Count;
        if (count > 0)
            _logger.LogInformation("Allalin is exiting and leaves {Count} drives mounted", count);
    }

    private async Task RunAfterAsync(Task previous, Guid connectionId, bool remount)
    {
        try
        {
            // A failure of an earlier request is ignored, so one failure does not stop the
            // requests queued after it.
            await previous.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }

        try
        {
            // No caller token is passed, so only Dispose cancels this; that cancellation is
            // swallowed, so the chain still completes.
            await ApplyAsync(connectionId, remount).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Bringing the drive of connection {ConnectionId} in line with its setting failed", connectionId);
        }
    }

    private async Task<DriveMountStatus> ApplyCoreAsync(Guid connectionId, bool remount, bool announce, CancellationToken token)
    {
        var connection = await _connections.FindConnectionAsync(connectionId, token).ConfigureAwait(false);
        var record = _records.Find(connectionId);
        // A deleted connection, or one no longer set to mount, has its drive taken down if it has
        // a record; otherwise there is nothing to do.
        if (connection is null || !connection.MountAsDrive)
        {
            if (record is null)
                return new DriveMountStatus(connectionId, DriveMountState.NotRequested, null, null);
            return await TakeDownAsync(record, announce, token).ConfigureAwait(false);
        }

        var label = ConnectionName.LabelFor(connection.Name, connection.ProviderType, connection.RootPath);
        // The mount point comes from the label, so renaming a connection changes it and leads to
        // an unmount and a new mount.
        var mountPoint = DriveMountSpec.MountPointFor(MountRoot, label, connectionId);
        if (record is not null && _mounter.IsMounted(record))
        {
            // Already mounted at the same place and no remount asked: the drive is kept, its
            // shortcut is shown again, and no notification is sent.
            if (!remount && string.Equals(record.MountPoint, mountPoint, StringComparison.Ordinal))
            {
                await ShowShortcutAsync(record, DriveMountSpec.SafeLabel(label), token).ConfigureAwait(false);
                return Announce(new DriveMountStatus(connectionId, DriveMountState.AlreadyMounted, record.MountPoint, null), false);
            }

            // If unmounting fails, the record is kept and the drive stays as it was.
            if (!await _mounter.UnmountAsync(record, token).ConfigureAwait(false))
                return Announce(Failed(connectionId, record.MountPoint, UnmountFailedText), announce);

            await HideShortcutAsync(record, token).ConfigureAwait(false);
            _records.Remove(connectionId);
        }
        else if (record is not null && !string.Equals(record.MountPoint, mountPoint, StringComparison.Ordinal))
        {
            await HideShortcutAsync(record, token).ConfigureAwait(false);
        }

        return await MountAsync(connection, label, announce, token).ConfigureAwait(false);
    }

    private async Task<DriveMountStatus> MountAsync(Connection connection, string label, bool announce, CancellationToken token)
    {
        var id = connection.Id;
        // A non-null answer means mounting cannot happen at all; that text goes straight to the
        // user.
        var problem = _mounter.WhyUnavailable();
        if (problem is not null)
        {
            _logger.LogWarning("The drive of connection {ConnectionId} was not mounted: {Problem}", id, problem);
            return Announce(Failed(id, null, problem), announce);
        }

        DriveMountSpec spec;
        try
        {
            Dictionary<string, string>? remoteHints = null;
            // The provider is opened only to read remote hints and is disposed again before
            // mounting; failing to connect lands in the ProviderUnavailableException handler.
            await using (var provider = await _providers.ConnectAsync(
                new ActiveConnection(id, connection.ProviderType, connection.RootPath, label, false, null), token).ConfigureAwait(false))
            {
                // Only a OneDrive provider with a drive id adds hints, and its drive type falls
                // back to "personal" when it has none.
                if (provider.Provider is OneDriveProvider oneDrive && oneDrive.DriveId is { } driveId)
                {
                    remoteHints = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["drive_id"] = driveId,
                        ["drive_type"] = oneDrive.DriveType ?? "personal",
                    };
                }
            }

            var secrets = await _credentials.GetAsync(id, token).ConfigureAwait(false);
            // With no stored credentials there is nothing to mount with, so the user is told why.
            if (secrets is null)
                return Announce(Failed(id, null, NoCredentialsText), announce);

            try
            {
                // Validation failures while building the spec become a user message through
                // ReasonOf instead of an unexpected failure.
                spec = DriveMountSpec.Create(
                    ProviderCredentials.Create(id, connection.ProviderType, connection.RootPath, secrets),
                    label, MountRoot, remoteHints, _knownHostsFile);
            }
            catch (Exception exception) when (exception is ArgumentException or KeyNotFoundException)
            {
                var reason = ReasonOf(exception);
                _logger.LogWarning("The drive of connection {ConnectionId} cannot be mounted with this configuration: {Problem}", id, reason);
                return Announce(Failed(id, null, UnsupportedConfigurationText(reason)), announce);
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the general handler, so a cancellation is never reported as a failed
            // mount.
            throw;
        }
        catch (Exception exception) when (exception is ProviderUnavailableException or CredentialVaultUnavailableException)
        {
            _logger.LogWarning(exception, "The drive of connection {ConnectionId} was not mounted because the connection could not be opened", id);
            return Announce(Failed(id, null, exception.Message), announce);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Preparing the drive of connection {ConnectionId} failed", id);
            return Announce(Failed(id, null, UnexpectedFailureText), announce);
        }

        DriveMountOutcome outcome;
        try
        {
            outcome = await _mounter.MountAsync(spec, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Any record for the connection is dropped before the cancellation goes on.
            _records.Remove(id);
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Mounting the drive of connection {ConnectionId} failed", id);
            // Cleanup uses no token, so a half mounted drive is unmounted and its sidebar entry
            // removed even while shutting down.
            await CleanUpAsync(new DriveMountRecord(id, spec.MountPoint, null)).ConfigureAwait(false);
            await HideShortcutAsync(new DriveMountRecord(id, spec.MountPoint, null), CancellationToken.None).ConfigureAwait(false);
            return Announce(Failed(id, spec.MountPoint, UnexpectedFailureText), announce);
        }

        if (!outcome.Mounted)
        {
            _logger.LogWarning("The drive of connection {ConnectionId} was not mounted: {Problem}", id, outcome.Problem);
            await HideShortcutAsync(new DriveMountRecord(id, spec.MountPoint, null), token).ConfigureAwait(false);
            // The mounter's own problem text is preferred; the generic message is used only when
            // it gives none.
            return Announce(Failed(id, spec.MountPoint, outcome.Problem ?? UnexpectedFailureText), announce);
        }

        // The record keeps the process id from the outcome and is saved before the shortcut is
        // shown, so a shortcut failure cannot lose the record.
        var record = new DriveMountRecord(id, spec.MountPoint, outcome.ProcessId);
        _records.Save(record);
        await ShowShortcutAsync(record, spec.Label, token).ConfigureAwait(false);
        _logger.LogInformation("Mounted the drive of connection {ConnectionId} at {MountPoint}", id, spec.MountPoint);
        return Announce(new DriveMountStatus(id, DriveMountState.Mounted, spec.MountPoint, null), announce);
    }

    private async Task<DriveMountStatus> TakeDownAsync(DriveMountRecord record, bool announce, CancellationToken token)
    {
        // On failure the record stays, so a later call tries the same drive again.
        if (!await _mounter.UnmountAsync(record, token).ConfigureAwait(false))
        {
            _logger.LogWarning("The drive of connection {ConnectionId} could not be unmounted", record.ConnectionId);
            return Announce(Failed(record.ConnectionId, record.MountPoint, UnmountFailedText), announce);
        }

        await HideShortcutAsync(record, token).ConfigureAwait(false);
        _records.Remove(record.ConnectionId);
        _logger.LogInformation("Unmounted the drive of connection {ConnectionId}", record.ConnectionId);
        // A successful unmount raises Changed but never shows a notification.
        return Announce(new DriveMountStatus(record.ConnectionId, DriveMountState.Unmounted, record.MountPoint, null), false);
    }

    private async Task CleanUpAsync(DriveMountRecord record)
    {
        try
        {
            // Failures here are only logged, so the caller still returns the original failure
            // status.
            await _mounter.UnmountAsync(record, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A half mounted drive of connection {ConnectionId} could not be cleaned up", record.ConnectionId);
        }
    }

    private async Task ShowShortcutAsync(DriveMountRecord record, string label, CancellationToken token)
    {
        // The sidebar is optional; its failures are logged without changing the mount result, but
        // cancellation still propagates.
        if (_shortcuts is null)
            return;

        try
        {
            await _shortcuts.ShowAsync(record, label, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The drive of connection {ConnectionId} is mounted but could not be added to the file manager's sidebar", record.ConnectionId);
        }
    }

    private async Task HideShortcutAsync(DriveMountRecord record, CancellationToken token)
    {
        if (_shortcuts is null)
            return;

        try
        {
            await _shortcuts.HideAsync(record, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The file manager's sidebar entry for the drive of connection {ConnectionId} could not be removed", record.ConnectionId);
        }
    }

    /// <summary>
    /// Asks the repository afresh instead of trusting any earlier list.
    /// </summary>
    private async Task<bool> AnythingSetToMountAsync(CancellationToken token)
        => (await _connections.ListMountedConnectionsAsync(token).ConfigureAwait(false)).Count > 0;

    private void ReconcileAutostart(bool wanted)
    {
        if (_autostart is null)
            return;

        try
        {
            // Registers only when a command was supplied, and unregisters only when something is
            // registered; with no command nothing is registered.
            if (wanted && _command is not null)
                _autostart.Register(_command);
            else if (!wanted && _autostart.IsRegistered)
                _autostart.Unregister();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only file, access and security errors are caught, so any other exception propagates
            // to the caller.
            _logger.LogWarning(exception, "The login item that remounts drives could not be {Action}", wanted ? "registered" : "removed");
        }
    }

    private static DriveMountStatus Failed(Guid id, string? mountPoint, string problem)
        => new(id, DriveMountState.Failed, mountPoint, problem);

    private void OpenInFileManager(string mountPoint)
    {
        // Called from the action on the mount notification.
        if (!FileManager.Open(mountPoint))
            _logger.LogWarning("The drive's folder could not be opened in the file manager");
    }

    private DriveMountStatus Announce(DriveMountStatus status, bool announce)
    {
        try
        {
            // Changed is raised for every status; a listener that throws is logged, so it cannot
            // break the mount or unmount that just finished.
            Changed?.Invoke(this, new DriveMountChangedEventArgs(status));
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A listener for drive changes failed");
        }

        // Notifications appear only for Failed and Mounted, and only when the caller asked to
        // announce.
        if (announce && _notifications is not null)
        {
            if (status.State == DriveMountState.Failed)
            {
                _notifications.Show(NotificationRequest.Error(FailedTitle, status.Problem ?? UnexpectedFailureText));
            }
            else if (status.State == DriveMountState.Mounted)
            {
                var request = NotificationRequest.Success(
                    MountedTitle,
                    Localization.Localized.Format("It is in your file manager at {0}.", status.MountPoint));
                var mountPoint = status.MountPoint;
                // The open action is added only when there is a mount point; the local copy is
                // what the action captures.
                _notifications.Show(!string.IsNullOrWhiteSpace(mountPoint)
                    ? request.WithDetail(mountPoint, true).WithAction(FileManager.OpenText, () => OpenInFileManager(mountPoint))
                    : request);
            }
        }

        return status;
    }
}
