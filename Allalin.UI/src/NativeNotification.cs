namespace Allalin.UI;

/// <summary>
/// One notification as a <see cref="SystemNotifier"/> puts it on screen: what
/// <see cref="SystemNotifications"/> decided to say, in the terms every platform shares.
/// </summary>
/// <param name="Severity">How it reads at a glance.</param>
/// <param name="Title">The first line.</param>
/// <param name="Message">The text under it.</param>
/// <param name="StaysUntilDismissed">Whether it stays on screen until the user dismisses it.</param>
/// <param name="ActionLabel">The label of the action it offers, or <see langword="null"/> for none.</param>
/// <param name="ReplacesId">
/// The identifier of an earlier notification this one takes the place of, where the platform
/// gave one.
/// </param>
public sealed record NativeNotification(
    NotificationSeverity Severity,
    string Title,
    string Message,
    bool StaysUntilDismissed,
    string? ActionLabel,
    long? ReplacesId);
