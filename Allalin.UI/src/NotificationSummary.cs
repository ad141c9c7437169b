namespace Allalin.UI;

/// <summary>
/// What a notification is called and what it says — the title a person scans a list of by,
/// and the message that tells them what happened and what to do about it. Carried as a pair,
/// and never merged, because the two have opposite jobs: the title names the kind of thing
/// that happened while the message names the specific thing.
/// </summary>
/// <param name="Title">The short line shown where the notification is drawn.</param>
/// <param name="Message">The sentence or two below it.</param>
public readonly record struct NotificationSummary(string Title, string Message)
{
    /// <summary>A summary with both parts written out.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="title"/> or <paramref name="message"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="title"/> or <paramref name="message"/> is empty or white space.</exception>
    public static NotificationSummary Of(string title, string message)
    {
        // Both parts are required because a notification with no title cannot be scanned and one
        // with no message cannot be acted on; white space alone counts as empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // Trimming here means every summary built through Of compares and displays without stray
        // surrounding spaces, whichever factory produced it.
        return new NotificationSummary(title.Trim(), message.Trim());
    }
}
