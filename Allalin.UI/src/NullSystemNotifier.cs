namespace Allalin.UI;

/// <summary>
/// The notifier for when nothing can be shown — no desktop bus, an operating system with no
/// notification mechanism this app has been taught to use — so the application keeps working
/// with this in place of a real <see cref="SystemNotifier"/>. The reason is kept so it can be
/// told to the person: not being able to notify can itself need telling, because a toast is
/// otherwise the only thing that warns them.
/// </summary>
public sealed class NullSystemNotifier : SystemNotifier
{
    /// <param name="reason">Why nothing can be shown, as a person reads it.</param>
    /// <exception cref="ArgumentNullException"><paramref name="reason"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="reason"/> is empty or white space.</exception>
    public NullSystemNotifier(string reason)
    {
        // An empty reason would make Description read "no system notifications, because " with
        // nothing after it, so it is refused up front.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        Reason = reason;
    }

    /// <summary>Why nothing can be shown.</summary>
    public string Reason { get; }

    /// <inheritdoc/>
    public override string Description => "no system notifications, because " + Reason;

    /// <inheritdoc/>
    public override Task<long?> ShowAsync(NativeNotification notification, CancellationToken cancellationToken = default)
    {
        // The argument is still checked although nothing is shown, so a caller passing null fails
        // the same way here as with a real notifier rather than only on systems that can notify.
        ArgumentNullException.ThrowIfNull(notification);
        // A null identifier signals that no notification was created, so callers have nothing to
        // update or close later; the task is already completed, so awaiting it never waits.
        return Task.FromResult<long?>(null);
    }
}
