namespace Allalin.UI;

/// <summary>
/// Passed to <see cref="Notifier.Presented"/> so a notification surface can draw what it has
/// been given without consulting the notifier again.
/// </summary>
public sealed class NotificationPresentedEventArgs : EventArgs
{
    /// <param name="request">What happened.</param>
    /// <param name="summary">
    /// The title and message the surface should show — the request's own, or a count once
    /// several of this kind have arrived together.
    /// </param>
    /// <param name="groupKey">
    /// The request's group key, or <see langword="null"/> for an occurrence shown on its
    /// own. Passed back to <see cref="Notifier.Dismiss"/> so the surface removes exactly
    /// the notification it is drawing.
    /// </param>
    /// <param name="shownAt">When the occurrence happened; the surface sorts and ages by this.</param>
    public NotificationPresentedEventArgs(NotificationRequest request, NotificationSummary summary, string? groupKey, DateTimeOffset shownAt)
    {
        // The arguments are stored as given; the summary may differ from the request's own once a
        // group count has replaced it, so surfaces should draw Summary rather than
        // Request.Summary.
        Request = request;
        Summary = summary;
        // Null here means the occurrence stands alone, and the same null is what Dismiss receives
        // back for it.
        GroupKey = groupKey;
        ShownAt = shownAt;
    }

    /// <summary>What happened.</summary>
    public NotificationRequest Request { get; }

    /// <summary>The title and message the surface should show.</summary>
    public NotificationSummary Summary { get; }

    /// <summary>The request's group key, if it has one; needed to dismiss exactly this notification.</summary>
    public string? GroupKey { get; }

    /// <summary>When the occurrence happened.</summary>
    public DateTimeOffset ShownAt { get; }
}
