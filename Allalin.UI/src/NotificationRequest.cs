namespace Allalin.UI;

/// <summary>
/// A description of something that happened, written for the person rather than for whoever
/// wrote the code: what was found from where, what changed, what failed and what to do next.
/// <para>
/// Immutable and built from the <c>Success</c> / <c>Information</c> / <c>Warning</c> /
/// <c>Error</c> factories, then optionally shaped with the other members:
/// </para>
/// <code>
/// var request = NotificationRequest.Error("Delete failed", "The file is in use.")
///     .WithDetail(localPath, isFolder: false)
///     .GroupedAs("local-delete-failed", count => NotificationSummary.Of(...));
/// </code>
/// <para>
/// A request may carry a group key. Requests sharing a key can be counted into a single
/// notification — "three occurrences" instead of three toasts, where several of them would
/// eventually push the notification they repeat off the screen.
/// </para>
/// </summary>
public sealed class NotificationRequest
{
    /// <summary>
    /// Every builder funnels through this one constructor and passes every field along, so adding a
    /// field means adding it to each builder's call or it is silently dropped on the next change.
    /// </summary>
    private NotificationRequest(NotificationSeverity severity, NotificationSummary summary, bool staysUntilDismissed, string? actionLabel, Action? action, string? groupKey, Func<int, NotificationSummary>? summarizeGroup, string? detail = null, bool detailIsFolder = false)
    {
        Severity = severity;
        Summary = summary;
        StaysUntilDismissed = staysUntilDismissed;
        ActionLabel = actionLabel;
        Action = action;
        GroupKey = groupKey;
        SummarizeGroup = summarizeGroup;
        Detail = detail;
        // A folder flag without a path would describe nothing to open, so it is forced to false
        // whenever there is no detail; every builder can pass its flag through unchecked.
        DetailIsFolder = detail is not null && detailIsFolder;
    }

    /// <summary>How serious this is. Drives the colour of the notification and where it sorts.</summary>
    public NotificationSeverity Severity { get; }

    /// <summary>The title and message as written.</summary>
    public NotificationSummary Summary { get; }

    /// <summary>
    /// The short line a person skims notifications by, such as "Connection dropped". The
    /// surface owns its font size and the notification's width, so the title is the whole
    /// contract about how long that line may run: shorter than <see cref="Message"/>, and
    /// always enough to say what the notification is for.
    /// </summary>
    public string Title => Summary.Title;

    /// <summary>
    /// What happened, and anything they should do about it. A full sentence or two: this
    /// is the part that has to make sense six hours later, when what prompted it has scrolled
    /// away — "Please try again." tells them nothing, naming the host that could not be reached does.
    /// </summary>
    public string Message => Summary.Message;

    /// <summary>
    /// <see langword="true"/> to keep the notification until the person dismisses it, for
    /// errors they can only act on after seeing them — silently vanishing is how those get
    /// missed. <see langword="false"/> lets everything else fade on its own, without the
    /// person having to clear routine notices away.
    /// </summary>
    public bool StaysUntilDismissed { get; }

    /// <summary>The label of the action offered on the notification, or <see langword="null"/> when there is none.</summary>
    public string? ActionLabel { get; }

    /// <summary>
    /// What the action button does — rerun the failed operation, or open the screen where it
    /// failed to be fixed, which is what most errors need next — or <see langword="null"/>
    /// when the next step happens elsewhere, as when a failed background task has already
    /// scheduled its own retry.
    /// </summary>
    public Action? Action { get; }

    /// <summary>
    /// What says two notifications are the same thing, or <see langword="null"/> for an
    /// occurrence shown entirely on its own. Notifications are grouped only by this key,
    /// never by comparing text, which is how "Couldn't reach the server" would one day fold
    /// into "Couldn't reach the server, giving up" without anyone noticing.
    /// </summary>
    public string? GroupKey { get; }

    /// <summary>Describes a group once several occurrences of it have arrived; called with the running count.</summary>
    public Func<int, NotificationSummary>? SummarizeGroup { get; }

    /// <summary>
    /// The local path the notification is about — the file a failed upload wanted, the folder
    /// a sync could not finish in — or <see langword="null"/> for a notification about something
    /// with no file behind it, so the person can look at what failed instead of hunting for it by hand.
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// <see langword="true"/> when <see cref="Detail"/> is a folder to open rather than a file
    /// to select; a file is revealed in its parent folder, because that is the honest answer
    /// for something that no longer exists on disk.
    /// </summary>
    public bool DetailIsFolder { get; }

    /// <summary>A notification that something has completed, worth knowing but urgent to nobody.</summary>
    public static NotificationRequest Success(string title, string message) =>
        Create(NotificationSeverity.Success, title, message);

    /// <summary>Something worth knowing, for no other reason than that it happened.</summary>
    public static NotificationRequest Information(string title, string message) =>
        Create(NotificationSeverity.Information, title, message);

    /// <summary>Something done, but not quite: partially applied, or needing a look to be sure.</summary>
    public static NotificationRequest Warning(string title, string message) =>
        Create(NotificationSeverity.Warning, title, message);

    /// <summary>Something that failed, or is about to fail.</summary>
    public static NotificationRequest Error(string title, string message) =>
        Create(NotificationSeverity.Error, title, message);

    /// <summary>A notification of the given severity.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="title"/> or <paramref name="message"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="title"/> or <paramref name="message"/> is empty or white space.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="severity"/> is not one of the severities.</exception>
    public static NotificationRequest Create(NotificationSeverity severity, string title, string message)
    {
        // Enum.IsDefined rejects values cast from integers outside the declared severities, which
        // a plain switch downstream would otherwise treat as some default colour or sort position.
        if (!Enum.IsDefined(severity))
        {
            throw new ArgumentOutOfRangeException(nameof(severity), severity, "A notification must say how serious it is.");
        }

        // Title and message are checked and trimmed by NotificationSummary.Of before anything else
        // is built, so a request never exists with a blank line to show.
        return new NotificationRequest(severity, NotificationSummary.Of(title, message), staysUntilDismissed: false,
            actionLabel: null, action: null, groupKey: null, summarizeGroup: null);
    }

    /// <summary>
    /// Keeps the notification on screen until the person dismisses it. Meant for errors that
    /// require a decision — credentials to fix, something to retry — where a notification
    /// that has already gone cannot be acted on.
    /// </summary>
    public NotificationRequest UntilDismissed() =>
        new(Severity, Summary, staysUntilDismissed: true, ActionLabel, Action, GroupKey, SummarizeGroup, Detail, DetailIsFolder);

    /// <summary>Offers a button that performs the next step, as <c>"Retry"</c> on a notification about a failed operation.</summary>
    /// <exception cref="ArgumentException"><paramref name="label"/> is empty or white space.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="label"/> or <paramref name="action"/> is null.</exception>
    public NotificationRequest WithAction(string label, Action action)
    {
        // The label is trimmed after the check, so "  Retry " and "Retry" produce the same button
        // text.
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentNullException.ThrowIfNull(action);
        return new(Severity, Summary, StaysUntilDismissed, label.Trim(), action, GroupKey, SummarizeGroup, Detail, DetailIsFolder);
    }

    /// <summary>
    /// Folds repeats of this notification into one, counted.
    /// </summary>
    /// <param name="key">
    /// What defines "the same" — a machine identifier for the action, never text a person
    /// reads. Shared with any other request carrying the same key.
    /// </param>
    /// <param name="summarize">
    /// How the notification reads once <c>n</c> occurrences have arrived as one.
    /// Kept as a pair rather than a template: "{0} connections dropped" would also produce
    /// "1 connections dropped", which looks like the software does not proofread.
    /// </param>
    /// <exception cref="ArgumentException"><paramref name="key"/> is empty or white space.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="key"/> or <paramref name="summarize"/> is null.</exception>
    public NotificationRequest GroupedAs(string key, Func<int, NotificationSummary> summarize)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(summarize);
        // Calling GroupedAs again replaces both the key and the summarizer together, so a request
        // never pairs one group's key with another group's wording.
        return new(Severity, Summary, StaysUntilDismissed, ActionLabel, Action, key, summarize, Detail, DetailIsFolder);
    }

    /// <summary>
    /// Attaches the local file or folder this notification is about — the thing a failed
    /// upload or a stalled sync was about to touch.
    /// </summary>
    /// <param name="detail">The local path itself.</param>
    /// <param name="isFolder">
    /// <see langword="true"/> when <paramref name="detail"/> is a folder the notification is
    /// about, opened in full; a file is selected inside its folder instead, since what failed
    /// may no longer exist to be told about.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="detail"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="detail"/> is empty or white space.</exception>
    public NotificationRequest WithDetail(string detail, bool isFolder = false)
    {
        // Only the path is checked; isFolder is taken as given, and the path is trimmed so stray
        // spaces around it do not end up in what gets opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        // A later WithDetail replaces both the path and its folder flag, rather than keeping the
        // flag from an earlier call.
        return new(Severity, Summary, StaysUntilDismissed, ActionLabel, Action, GroupKey, SummarizeGroup, detail.Trim(), isFolder);
    }

    /// <inheritdoc/>
    public override string ToString() => $"NotificationRequest {{ Severity = {Severity}, Title = {Title} }}";
}
