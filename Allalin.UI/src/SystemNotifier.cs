using Microsoft.Extensions.Logging;

namespace Allalin.UI;

/// <summary>
/// How one notification is put on a screen the user is not looking at, on each
/// platform's own terms.
///
/// Each platform has its own implementation: a tray notifier on Windows, one for
/// macOS, and Freedesktop notifications on Linux and FreeBSD. Anywhere else there
/// is a notifier that shows nothing and says why.
/// </summary>
public abstract class SystemNotifier : IDisposable
{
    /// <summary>
    /// What Allalin calls itself to the host's notification service.
    /// </summary>
    public const string ApplicationName = "Allalin";

    /// <summary>
    /// Allalin's name in reverse-DNS form.
    /// </summary>
    public const string ApplicationId = "com.allalin.Allalin";

    /// <summary>
    /// The key reported when an activation names no action of its own.
    /// </summary>
    public const string DefaultActionKey = "default";

    /// <summary>
    /// The key an activation that opens Allalin is reported under, wherever there is
    /// one. <see cref="OpenAllalinLabel"/> names the action that sends it.
    /// </summary>
    public const string ActionKey = "allalin.action";

    /// <summary>
    /// The label of the action that brings Allalin back.
    /// </summary>
    public const string OpenAllalinLabel = "Open Allalin";

    /// <summary>
    /// What the platform is called in a log line.
    /// </summary>
    public abstract string Description { get; }

    /// <summary>
    /// Puts one on a screen the user is not looking at. Completes once the platform
    /// has it. The identifier returned is what an activation later reports back;
    /// platforms that have none resolve to <c>null</c>.
    /// </summary>
    public abstract Task<long?> ShowAsync(NativeNotification notification,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The user acted on a notification. Arrives on whichever thread the host's
    /// notification service reported it on, which is rarely the application's own.
    /// </summary>
    public event EventHandler<NotificationActivatedEventArgs>? Activated;

    /// <summary>
    /// Chooses the notifier for the operating system Allalin is running on.
    /// </summary>
    public static SystemNotifier ForThisPlatform(ILoggerFactory loggers)
    {
        ArgumentNullException.ThrowIfNull(loggers);

        if (OperatingSystem.IsWindows())
        {
            // Each logger is made here so a platform's log lines carry its own category.
            return new WindowsTrayNotifier(loggers.CreateLogger<WindowsTrayNotifier>());
        }

        if (OperatingSystem.IsMacOS())
        {
            return new MacOsNotifier(loggers.CreateLogger<MacOsNotifier>());
        }

        // Any desktop there that speaks Freedesktop notifications.
        if (OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD())
        {
            return new FreedesktopNotifier(loggers.CreateLogger<FreedesktopNotifier>());
        }

        // The reason string is what the null notifier is given to say why nothing appears.
        return new NullSystemNotifier("this operating system has no notification service Allalin knows how to reach");
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Nothing to release by default. A platform that holds anything across
    /// notifications – a connection, a mapping of identifiers – overrides this.
    /// </summary>
    protected virtual void Dispose(bool disposing) { }

    protected void RaiseActivated(long notificationId, string actionKey)
        => Activated?.Invoke(this, new NotificationActivatedEventArgs(notificationId, actionKey ?? DefaultActionKey));
}
