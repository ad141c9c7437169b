namespace Allalin.UI;

/// <summary>The user acted on a notification a <see cref="SystemNotifier"/> showed.</summary>
public sealed class NotificationActivatedEventArgs : EventArgs
{
    /// <param name="notificationId">The identifier <see cref="SystemNotifier.ShowAsync"/> returned for it.</param>
    /// <param name="actionKey">The key of the action the user chose.</param>
    public NotificationActivatedEventArgs(long notificationId, string actionKey)
    {
        NotificationId = notificationId;
        ActionKey = actionKey;
    }

    /// <summary>The identifier the notification was shown under.</summary>
    public long NotificationId { get; }

    /// <summary>The key of the action the user chose, or <see cref="SystemNotifier.DefaultActionKey"/>.</summary>
    public string ActionKey { get; }
}
