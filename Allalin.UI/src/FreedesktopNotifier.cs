using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;
using Tmds.DBus.Protocol;

namespace Allalin.UI;

/// <summary>
/// Shows notifications through the Freedesktop notification service
/// (<c>org.freedesktop.Notifications</c>) on the session D-Bus, which Linux and FreeBSD desktops share.
/// </summary>
/// <remarks>
/// The bus is reached on the first notification and kept; a connection that breaks is dropped, so the
/// next notification connects again. The service's <c>ActionInvoked</c> signal becomes
/// <see cref="SystemNotifier.Activated"/>.
/// </remarks>
public sealed class FreedesktopNotifier : SystemNotifier
{
    private const string Service = "org.freedesktop.Notifications";
    private const string ServicePath = "/org/freedesktop/Notifications";

    private readonly ILogger<FreedesktopNotifier> _logger;
    private readonly SemaphoreSlim _connecting = new(1, 1);
    private readonly object _sync = new();
    private DBusConnection? _connection;
    private IDisposable? _actionWatch;
    private bool _disposed;

    /// <summary>Creates a notifier; nothing is connected until the first notification.</summary>
    public FreedesktopNotifier(ILogger<FreedesktopNotifier> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <inheritdoc />
    public override string Description => "Freedesktop notifications on the session bus";

    /// <inheritdoc />
    public override async Task<long?> ShowAsync(NativeNotification notification, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notification);

        var connection = await ConnectAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            uint id = await connection.CallMethodAsync(
                    NotifyMessage(connection, notification),
                    static (message, _) => message.GetBodyReader().ReadUInt32(),
                    null)
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            return id;
        }
        catch (DBusConnectionException)
        {
            // The connection itself is gone, so the next notification makes a new one; the service
            // refusing one notification leaves the bus usable.
            Drop(connection);
            throw;
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        DBusConnection? connection;
        lock (_sync)
        {
            _disposed = true;
            connection = _connection;
        }

        if (connection is not null)
        {
            Drop(connection);
        }
    }

    /// <summary>The session bus connection, made on first use with the action signal watched.</summary>
    private async Task<DBusConnection> ConnectAsync(CancellationToken cancellationToken)
    {
        await _connecting.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_connection is { } existing)
                {
                    return existing;
                }
            }

            // DBusAddress.Session is read once per process; the variable is read afresh so a bus
            // started after the first look (a test's own, a late login session) is the one used.
            var address = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS") is { Length: > 0 } fromEnvironment
                ? fromEnvironment
                : DBusAddress.Session
                ?? throw new InvalidOperationException("No session bus address is set (DBUS_SESSION_BUS_ADDRESS).");
            var connection = new DBusConnection(address);
            try
            {
                await connection.ConnectAsync().ConfigureAwait(false);
                _actionWatch = await connection.WatchSignalAsync(
                    sender: null!,
                    path: ServicePath,
                    @interface: Service,
                    signal: "ActionInvoked",
                    reader: static (message, _) =>
                    {
                        var body = message.GetBodyReader();
                        return (Id: body.ReadUInt32(), Key: body.ReadString());
                    },
                    handler: OnActionInvoked,
                    readerState: null,
                    emitOnCapturedContext: false,
                    flags: ObserverFlags.None).ConfigureAwait(false);
            }
            catch
            {
                connection.Dispose();
                throw;
            }

            lock (_sync)
            {
                _connection = connection;
            }

            _logger.LogDebug("Connected to the session bus at {Address} for notifications", address);
            return connection;
        }
        finally
        {
            _connecting.Release();
        }
    }

    private void OnActionInvoked(Exception? exception, (uint Id, string Key) action)
    {
        if (exception is not null)
        {
            // The watch ends with the connection; there is nothing more to report from it.
            return;
        }

        RaiseActivated(action.Id, action.Key);
    }

    private void Drop(DBusConnection connection)
    {
        IDisposable? watch;
        lock (_sync)
        {
            if (!ReferenceEquals(_connection, connection) && _connection is not null)
            {
                return;
            }

            watch = _actionWatch;
            _actionWatch = null;
            _connection = null;
        }

        watch?.Dispose();
        connection.Dispose();
    }

    /// <summary>
    /// <c>Notify(app_name, replaces_id, app_icon, summary, body, actions, hints, expire_timeout)</c>.
    /// </summary>
    private static MessageBuffer NotifyMessage(DBusConnection connection, NativeNotification notification)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Service,
            path: ServicePath,
            @interface: Service,
            member: "Notify",
            signature: "susssasa{sv}i");
        writer.WriteString(ApplicationName);
        writer.WriteUInt32(notification.ReplacesId is { } replaces ? (uint)replaces : 0u);
        writer.WriteString(string.Empty);
        writer.WriteString(notification.Title);
        writer.WriteString(notification.Message);

        // Clicking the notification itself reports the default key; the one button it carries
        // reports ActionKey, labelled with the request's own action or with opening Allalin.
        var label = Localized.Of(notification.ActionLabel ?? OpenAllalinLabel);
        writer.WriteArray(new[] { DefaultActionKey, label, ActionKey, label });

        var hints = writer.WriteDictionaryStart();
        writer.WriteDictionaryEntryStart();
        writer.WriteString("urgency");
        writer.WriteVariantByte(UrgencyOf(notification.Severity));
        writer.WriteDictionaryEntryStart();
        writer.WriteString("desktop-entry");
        writer.WriteVariantString(ApplicationId);
        writer.WriteDictionaryEnd(hints);

        // Zero asks the service to keep it until dismissed; -1 leaves the timeout to the service.
        writer.WriteInt32(notification.StaysUntilDismissed ? 0 : -1);
        return writer.CreateMessage();
    }

    /// <summary>The specification's urgency levels: 0 low, 1 normal, 2 critical.</summary>
    private static byte UrgencyOf(NotificationSeverity severity) => severity switch
    {
        NotificationSeverity.Error => 2,
        NotificationSeverity.Success => 0,
        _ => 1,
    };
}
