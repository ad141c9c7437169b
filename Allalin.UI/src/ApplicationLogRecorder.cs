/*
 * Turns events raised by the application's services into Application Log entries: each present
 * feed in ApplicationLogFeeds gets a handler that picks a severity, category, source and event
 * code and calls ApplicationLog.Record. Every subscription goes through Follow, which wraps the
 * recording so exceptions are swallowed, and stores a closure that removes the same handler.
 * Preference feeds are only subscribed when StartRecordingSettingChanges is called, at most once
 * and not after disposal. Dispose marks the recorder disposed under the lock, takes the stored
 * closures out, and runs them after releasing the lock.
 */
namespace Allalin.UI;

using Allalin.Core;
using Allalin.Data;
using Allalin.UI.Drives;

/// <summary>
/// Writes what the other parts of Allalin announce into the Application Logs: transfers, sync, SSH
/// sessions and tunnels, the vault, trusted hosts and devices, drives, LAN discovery, updates and the
/// health of the background services, and — once <see cref="StartRecordingSettingChanges"/> is called —
/// every change of a stored preference.
/// </summary>
/// <remarks>
/// Each feed is optional; a feed that is absent is not followed. Disposing unsubscribes from every feed.
/// </remarks>
public sealed class ApplicationLogRecorder : IDisposable
{
    /// <summary>
    /// Every entry is written through this log.
    /// </summary>
    private readonly ApplicationLog _log;
    /// <summary>
    /// Kept past the constructor because the settings feeds are read again in
    /// StartRecordingSettingChanges.
    /// </summary>
    private readonly ApplicationLogFeeds _feeds;
    /// <summary>
    /// One closure per subscription made by Follow; it is emptied by Dispose.
    /// </summary>
    private readonly List<Action> _unsubscribe = [];
    /// <summary>
    /// Guards _unsubscribe, _recordingSettings and _disposed, which the constructor,
    /// StartRecordingSettingChanges and Dispose may touch from different threads.
    /// </summary>
    private readonly object _sync = new();
    private bool _recordingSettings;
    private bool _disposed;

    public ApplicationLogRecorder(ApplicationLog log, ApplicationLogFeeds feeds)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(feeds);
        _log = log;
        _feeds = feeds;

        // A null feed is skipped, so a recorder built with only some services follows just those.
        if (feeds.Transfers is { } transfers)
        {
            // The add and remove lambdas receive the one handler Follow builds, so the later
            // removal matches the delegate that was added.
            Follow<TransferEventArgs>(handler => transfers.TransferCompleted += handler, handler => transfers.TransferCompleted -= handler,
                (_, args) => Transfer(args, ApplicationLogSeverity.Success, "transfer.completed", "finished"));
            // The five transfer events differ only in severity, code and verb; for example, a
            // failed upload of report.pdf is recorded as an Error "Upload of report.pdf failed".
            Follow<TransferEventArgs>(handler => transfers.TransferFailed += handler, handler => transfers.TransferFailed -= handler,
                (_, args) => Transfer(args, ApplicationLogSeverity.Error, "transfer.failed", "failed"));
            Follow<TransferEventArgs>(handler => transfers.TransferConflicted += handler, handler => transfers.TransferConflicted -= handler,
                (_, args) => Transfer(args, ApplicationLogSeverity.Warning, "transfer.conflicted", "stopped at a conflict"));
            Follow<TransferEventArgs>(handler => transfers.TransferRetrying += handler, handler => transfers.TransferRetrying -= handler,
                (_, args) => Transfer(args, ApplicationLogSeverity.Warning, "transfer.retrying", "will be tried again"));
            Follow<TransferEventArgs>(handler => transfers.TransferCancelled += handler, handler => transfers.TransferCancelled -= handler,
                (_, args) => Transfer(args, ApplicationLogSeverity.Information, "transfer.cancelled", "was cancelled"));
        }

        if (feeds.Sync is { } sync)
        {
            // All sync outcomes go through SyncCompleted, which turns the outcome into a severity
            // and an event code.
            Follow<SyncSessionCompletedEventArgs>(handler => sync.SyncSessionCompleted += handler, handler => sync.SyncSessionCompleted -= handler,
                (_, args) => SyncCompleted(args));
            // Conflicts are recorded with the conflicting path as the target and the connection id
            // attached.
            Follow<ConflictDetectedEventArgs>(handler => sync.ConflictDetected += handler, handler => sync.ConflictDetected -= handler,
                (_, args) => _log.Record(new ApplicationLogEvent(ApplicationLogSeverity.Warning, ApplicationLogCategory.Sync,
                    ApplicationLogSources.SyncEngine, "sync.conflict", "A file changed on both sides since the last sync")
                {
                    Target = args.Path,
                    ConnectionId = args.ConnectionId,
                }));
        }

        if (feeds.ActiveContext is { } context)
        {
            Follow<ActiveConnectionChangedEventArgs>(handler => context.ActiveConnectionChanged += handler, handler => context.ActiveConnectionChanged -= handler,
                (_, args) =>
                {
                    // Only a change to a connection is recorded; when the active connection
                    // becomes null, nothing is written.
                    if (args.Connection is { } connection)
                    {
                        Record(ApplicationLogSeverity.Information, ApplicationLogCategory.Connections, ApplicationLogSources.Connections,
                            "connection.opened", "A connection was opened", connectionId: connection.ConnectionId);
                    }
                });
        }

        if (feeds.Ssh is { } ssh)
        {
            // SshStateChanged filters out transitional states before anything is recorded.
            Follow<SshConnectionStateChangedEventArgs>(handler => ssh.StateChanged += handler, handler => ssh.StateChanged -= handler,
                (_, args) => SshStateChanged(args));
        }

        if (feeds.Tunnels is { } tunnels)
        {
            // The event carries only the tunnel's Guid, so its text form is the target and the
            // message stays generic.
            Follow<Guid>(handler => tunnels.TunnelChanged += handler, handler => tunnels.TunnelChanged -= handler,
                (_, tunnel) => Record(ApplicationLogSeverity.Information, ApplicationLogCategory.PortForwarding, ApplicationLogSources.PortForwarding,
                    "tunnel.changed", "A port forward changed its state", target: tunnel.ToString()));
        }

        if (feeds.Activity is { } activity)
        {
            Follow<ActivityLogEntry>(handler => activity.EntryRecorded += handler, handler => activity.EntryRecorded -= handler,
                (_, entry) =>
                {
                    // Only failed activity entries are recorded; successes and other outcomes are
                    // dropped here.
                    if (entry.Outcome == ActivityOutcome.Failure)
                    {
                        Record(ApplicationLogSeverity.Error, ApplicationLogCategory.FileOperations, ApplicationLogSources.FileManager,
                            "activity.failed", entry.Message, target: entry.Subject, connectionId: entry.ConnectionId);
                    }
                });
        }

        if (feeds.Health is { } health)
        {
            // Running, Degraded and Stopped map to Success, Warning and Error, and any other state
            // to Information; the service's Problem text goes into the details.
            Follow<ApplicationServiceStatus>(handler => health.Changed += handler, handler => health.Changed -= handler,
                (_, status) => Record(
                    status.State switch
                    {
                        ApplicationServiceState.Running => ApplicationLogSeverity.Success,
                        ApplicationServiceState.Degraded => ApplicationLogSeverity.Warning,
                        ApplicationServiceState.Stopped => ApplicationLogSeverity.Error,
                        _ => ApplicationLogSeverity.Information,
                    },
                    ApplicationLogCategory.System, ApplicationLogSources.System, "service.state",
                    $"{status.Name}: {status.State}", details: status.Problem));
        }

        if (feeds.VaultIdleLock is { } idleLock)
        {
            // Non-generic EventHandler events go through FollowPlain, which adapts them to the
            // generic handler.
            FollowPlain(handler => idleLock.LockedForInactivity += handler, handler => idleLock.LockedForInactivity -= handler,
                (_, _) => Record(ApplicationLogSeverity.Information, ApplicationLogCategory.Security, ApplicationLogSources.CredentialVault,
                    "vault.idle.locked", "The credential vault locked after a while with nothing to do"));
        }

        if (feeds.Credentials is { } credentials)
        {
            FollowPlain(handler => credentials.BecameReady += handler, handler => credentials.BecameReady -= handler,
                (_, _) => Record(ApplicationLogSeverity.Information, ApplicationLogCategory.Security, ApplicationLogSources.CredentialVault,
                    "vault.ready", "The credential vault is open"));
            FollowPlain(handler => credentials.BecameLocked += handler, handler => credentials.BecameLocked -= handler,
                (_, _) => Record(ApplicationLogSeverity.Information, ApplicationLogCategory.Security, ApplicationLogSources.CredentialVault,
                    "vault.locked", "The credential vault is locked"));
        }

        if (feeds.KnownHosts is { } knownHosts)
        {
            FollowPlain(handler => knownHosts.Changed += handler, handler => knownHosts.Changed -= handler,
                (_, _) => Record(ApplicationLogSeverity.Information, ApplicationLogCategory.Security, ApplicationLogSources.SshClient,
                    "hostkeys.changed", "The trusted SSH host keys changed"));
        }

        if (feeds.TrustedDevices is { } devices)
        {
            FollowPlain(handler => devices.Changed += handler, handler => devices.Changed -= handler,
                (_, _) => Record(ApplicationLogSeverity.Information, ApplicationLogCategory.Security, ApplicationLogSources.DevicePairing,
                    "devices.changed", "The paired devices changed"));
        }

        if (feeds.Updates is { } updates)
        {
            // A null result stands for a dismissed update and is recorded as Information; only
            // CouldNotCheck raises the severity to Warning.
            Follow<UpdateCheckResult>(handler => updates.Changed += handler, handler => updates.Changed -= handler,
                (_, result) => Record(
                    result?.Outcome == UpdateCheckOutcome.CouldNotCheck ? ApplicationLogSeverity.Warning : ApplicationLogSeverity.Information,
                    ApplicationLogCategory.System, ApplicationLogSources.UpdateCheck, "update.checked",
                    result?.Message ?? "The update was dismissed"));
        }

        if (feeds.Drives is { } drives)
        {
            // The code follows the mount state, so a Failed state gives "drive.failed" at Error;
            // the drive's Problem text is used in preference to the generic message.
            Follow<DriveMountChangedEventArgs>(handler => drives.Changed += handler, handler => drives.Changed -= handler,
                (_, args) => Record(
                    args.Status.State == DriveMountState.Failed ? ApplicationLogSeverity.Error : ApplicationLogSeverity.Information,
                    ApplicationLogCategory.FileOperations, ApplicationLogSources.DriveMounts, "drive." + args.Status.State.ToString().ToLowerInvariant(),
                    args.Status.Problem ?? $"The drive is {args.Status.State}", target: args.Status.MountPoint, connectionId: args.Status.ConnectionId));
        }

        if (feeds.Lan is { } lan)
        {
            Follow<LanDeviceChangedEventArgs>(handler => lan.DeviceChanged += handler, handler => lan.DeviceChanged -= handler,
                (_, args) =>
                {
                    // Updated changes are skipped; an Added device named NAS gives code
                    // "lan.device.added" and "NAS added on the network".
                    if (args.Kind != LanDeviceChangeKind.Updated)
                    {
                        Record(ApplicationLogSeverity.Information, ApplicationLogCategory.Connections, ApplicationLogSources.LanDiscovery,
                            "lan.device." + args.Kind.ToString().ToLowerInvariant(), $"{args.Device.Name} {args.Kind.ToString().ToLowerInvariant()} on the network");
                    }
                });
            // A state change that carries an error is recorded as a Warning, with the exception
            // attached.
            Follow<LanDiscoveryStateChangedEventArgs>(handler => lan.StateChanged += handler, handler => lan.StateChanged -= handler,
                (_, args) => Record(args.Error is null ? ApplicationLogSeverity.Information : ApplicationLogSeverity.Warning,
                    ApplicationLogCategory.Connections, ApplicationLogSources.LanDiscovery, "lan.state", $"LAN discovery is {args.State}",
                    exception: args.Error));
        }
    }

    /// <summary>
    /// Starts recording changes of the stored preferences. Called once they have all been restored, so the
    /// values read at start are not recorded as changes.
    /// </summary>
    public void StartRecordingSettingChanges()
    {
        lock (_sync)
        {
            // A second call, or a call after Dispose, returns without subscribing again, so no
            // setting change is recorded twice.
            if (_recordingSettings || _disposed)
            {
                return;
            }

            // The flag is set inside the lock, so two calls racing here cannot both go on to
            // subscribe.
            _recordingSettings = true;
        }

        if (_feeds.Style is { } style)
        {
            // The describe function reads the feed when the event fires, so the message carries
            // the value just chosen, not the one at subscription.
            Setting(handler => style.Changed += handler, handler => style.Changed -= handler, () => $"The style is now {style.Selected}");
        }

        if (_feeds.Appearance is { } appearance)
        {
            Setting(handler => appearance.Changed += handler, handler => appearance.Changed -= handler,
                () => $"The appearance is now {appearance.Current.TextSize} text, {appearance.Current.Font} font, {appearance.Current.Accent} accent");
        }

        if (_feeds.Language is { } language)
        {
            Setting(handler => language.Changed += handler, handler => language.Changed -= handler, () => $"The language is now {language.Current}");
        }

        if (_feeds.Terminal is { } terminal)
        {
            Setting(handler => terminal.Changed += handler, handler => terminal.Changed -= handler, () => "The terminal settings changed");
        }

        if (_feeds.Telemetry is { } telemetry)
        {
            Setting(handler => telemetry.Changed += handler, handler => telemetry.Changed -= handler,
                () => telemetry.IsEnabled ? "Usage statistics were turned on" : "Usage statistics were turned off");
        }

        if (_feeds.Bandwidth is { } bandwidth)
        {
            Setting(handler => bandwidth.Changed += handler, handler => bandwidth.Changed -= handler, () => "The transfer speed limits changed");
        }

        if (_feeds.SyncSchedule is { } schedule)
        {
            Setting(handler => schedule.Changed += handler, handler => schedule.Changed -= handler, () => "The automatic sync schedule changed");
        }
    }

    public void Dispose()
    {
        Action[] unsubscribe;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // The closures are copied and the list emptied under the lock, then run outside it, so
            // the feeds' remove accessors are not called while _sync is held.
            unsubscribe = [.. _unsubscribe];
            _unsubscribe.Clear();
        }

        foreach (var action in unsubscribe)
        {
            action();
        }
    }

    /// <summary>
    /// Every preference feed shares the "settings.changed" code at Information; only the described
    /// text differs.
    /// </summary>
    private void Setting(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe, Func<string> describe) =>
        FollowPlain(subscribe, unsubscribe, (_, _) => Record(ApplicationLogSeverity.Information, ApplicationLogCategory.Settings,
            ApplicationLogSources.Settings, "settings.changed", describe()));

    /// <summary>Subscribes, remembering how to unsubscribe; a handler never lets an exception reach the feed.</summary>
    private void Follow<T>(Action<EventHandler<T>> subscribe, Action<EventHandler<T>> unsubscribe, Action<object?, T> record)
    {
        // The single handler instance is both subscribed and captured by the removal closure,
        // since removing a delegate needs an equal one.
        EventHandler<T> handler = (sender, args) =>
        {
            try
            {
                record(sender, args);
            }
            catch (Exception)
            {
                // Recording is never worth breaking the part that announced something.
            }
        };
        // The handler is added before its removal closure is stored, so an event may be recorded
        // between the two steps.
        subscribe(handler);
        lock (_sync)
        {
            _unsubscribe.Add(() => unsubscribe(handler));
        }
    }

    /// <summary>The same for a plain event, through the handler <see cref="Follow{T}"/> makes.</summary>
    private void FollowPlain(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe, Action<object?, EventArgs> record) =>
        Follow<EventArgs>(handler => subscribe(handler.Invoke), handler => unsubscribe(handler.Invoke), record);

    private void Transfer(TransferEventArgs args, ApplicationLogSeverity severity, string eventCode, string what)
    {
        var status = args.Status;
        // The file named in the message is the upload's source or, for other operations, the
        // destination; the other path becomes the target. An upload of C:\a\report.pdf to
        // /srv/report.pdf reads "Upload of report.pdf finished" with target /srv/report.pdf.
        var subject = status.Operation is TransferOperation.Upload ? status.SourcePath : status.DestPath;
        _log.Record(new ApplicationLogEvent(severity, ApplicationLogCategory.Transfers, ApplicationLogSources.TransferEngine, eventCode,
            $"{status.Operation} of {Path.GetFileName(subject)} {what}")
        {
            Target = status.Operation is TransferOperation.Upload ? status.DestPath : status.SourcePath,
            Details = status.ErrorMessage,
            ConnectionId = status.ConnectionId,
            Exception = args.Exception,
        });
    }

    private void SyncCompleted(SyncSessionCompletedEventArgs args)
    {
        // For Completed, Result is taken to be non-null and its counts go into the message; any
        // outcome not listed here is recorded as an Error "Sync failed".
        var (severity, message) = args.Outcome switch
        {
            SyncSessionOutcome.Completed => (ApplicationLogSeverity.Success,
                $"Sync weighed {args.Result!.ItemsExamined.Count} items and planned {args.Result.Operations.Count} operations"),
            SyncSessionOutcome.HeldBecauseOffline => (ApplicationLogSeverity.Warning, "Sync was held because this computer is offline"),
            SyncSessionOutcome.Cancelled => (ApplicationLogSeverity.Information, "Sync was cancelled"),
            _ => (ApplicationLogSeverity.Error, "Sync failed"),
        };
        // The code is the outcome in lower case, for example "sync.heldbecauseoffline", and the
        // local folder goes into the details.
        _log.Record(new ApplicationLogEvent(severity, ApplicationLogCategory.Sync, ApplicationLogSources.SyncEngine, "sync." + args.Outcome.ToString().ToLowerInvariant(), message)
        {
            Target = args.RemoteFolderPath,
            Details = args.LocalFolderPath,
            ConnectionId = args.ConnectionId,
            Exception = args.Failure,
        });
    }

    private void SshStateChanged(SshConnectionStateChangedEventArgs args)
    {
        var state = args.Current.State;
        // Connected gives Success, Failed and ConnectionLost give Error, and every other state
        // gives Information.
        var severity = state switch
        {
            SshConnectionState.Connected => ApplicationLogSeverity.Success,
            SshConnectionState.Failed or SshConnectionState.ConnectionLost => ApplicationLogSeverity.Error,
            _ => ApplicationLogSeverity.Information,
        };
        // Connecting and Disconnecting are passing states, so only the states the session settles
        // in are logged.
        if (state is SshConnectionState.Connecting or SshConnectionState.Disconnecting)
        {
            return;
        }

        Record(severity, ApplicationLogCategory.Ssh, ApplicationLogSources.SshClient, "ssh." + state.ToString().ToLowerInvariant(),
            args.Current.Message ?? $"The SSH session is {state}", target: args.Current.Server, connectionId: args.ConnectionId);
    }

    /// <summary>
    /// Passes everything through to the log's own Record overload, so the feed handlers can name
    /// only the fields they have.
    /// </summary>
    private void Record(ApplicationLogSeverity severity, ApplicationLogCategory category, string source, string eventCode, string message,
        string? target = null, string? details = null, Guid? connectionId = null, Exception? exception = null) =>
        _log.Record(severity, category, source, eventCode, message, target, details, connectionId, exception: exception);
}
