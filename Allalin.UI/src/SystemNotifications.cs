using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Decides when Allalin shows a system notification, and how. The one place that does.
///
/// It folds notifications that share a group key into one, so a burst is reported
/// as a count rather than as a flood. It keeps a group's deliveries at least the
/// minimum interval apart, holding the newest arrival until then. It sends no
/// native notification while Allalin is showing notifications in its own window.
/// And it remembers a bounded number of native notifications' actions, so that
/// activating one runs its action on the application's thread.
///
/// Everything here is testable without a screen – the clock, the native side and
/// the dispatcher are all ours to substitute.
/// </summary>
public sealed class SystemNotifications : IDisposable
{
    private readonly SystemNotifier _notifier;
    private readonly IUiDispatcher _dispatcher;
    private readonly TimeProvider _clock;
    private readonly ILogger<SystemNotifications> _logger;
    private readonly object _sync = new();

    private readonly Dictionary<string, Group> _groups = new(StringComparer.Ordinal);

    /// <summary>
    /// The actions currently remembered, and the order they went in, so the oldest
    /// can be dropped once there are too many.
    /// </summary>
    private readonly Dictionary<long, Action> _actions = new();
    private readonly Queue<long> _actionOrder = new();

    /// <summary>
    /// The notifications being delivered, in the order they were asked for. Each
    /// waits on the one before it, so arriving all at once cannot overtake and
    /// leave a group counting to five on a card that last read one.
    /// </summary>
    private Task _deliveries = Task.CompletedTask;
    private bool _disposed;
    /// <summary>
    /// Volatile because delivery reads it off the lock, from whichever thread the previous delivery
    /// finished on; a change takes effect for deliveries not yet past that check.
    /// </summary>
    private volatile bool _showingInApp;

    /// <param name="notifier">What actually puts a notification on screen, or the way there.</param>
    /// <param name="dispatcher">
    /// The application's thread, where an activation is handled.
    /// </param>
    /// <param name="options">Timing. The defaults when omitted.</param>
    /// <param name="timeProvider">Lets tests drive the clock. The real one when omitted.</param>
    public SystemNotifications(SystemNotifier notifier, IUiDispatcher dispatcher, NotificationOptions? options = null,
        TimeProvider? timeProvider = null, ILogger<SystemNotifications>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(dispatcher);

        _notifier = notifier;
        _dispatcher = dispatcher;
        Options = options ?? NotificationOptions.Default;
        _clock = timeProvider ?? TimeProvider.System;
        _logger = logger ?? NullLogger<SystemNotifications>.Instance;

        // Subscribed for the object's whole life and unsubscribed in Dispose, so the notifier must
        // outlive this object or be disposed after it.
        _notifier.Activated += OnNativeActivated;
    }

    public NotificationOptions Options { get; }

    /// <summary>
    /// What actually puts a notification on a screen.
    /// </summary>
    public SystemNotifier Notifier => _notifier;

    /// <summary>
    /// Allalin has been brought forward because the user acted on one of these.
    /// </summary>
    public event EventHandler? Activated;

    /// <summary>
    /// Something that was asked for, together with what it said, raised whether or
    /// not a native notification follows.
    /// </summary>
    public event EventHandler<NotificationPresentedEventArgs>? Presented;

    /// <summary>
    /// Whether Allalin is currently showing notifications in its own window. While it
    /// is, no native notification is sent, since it would say the same thing twice.
    /// </summary>
    public bool IsShowingInApp { get => _showingInApp; set => _showingInApp = value; }

    /// <summary>
    /// The native notifications asked for but not yet delivered – each waiting on
    /// the one before it – for a test to wait on.
    /// </summary>
    internal Task DeliveriesInFlight
    {
        get
        {
            lock (_sync)
            {
                return _deliveries;
            }
        }
    }

    /// <summary>Whether a group is still waiting for its moment. For a test, which reads better than two sends.</summary>
    internal bool HasPendingGroups
    {
        get
        {
            lock (_sync)
            {
                foreach (var group in _groups.Values)
                {
                    if (group.Pending is not null)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }

    /// <summary>
    /// Ask for one. Returns at once; what happens is asynchronous, and errors inside
    /// come back through events and a log rather than the caller.
    /// </summary>
    public void Show(NotificationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            var key = request.GroupKey;
            if (key is null)
            {
                // Ungrouped requests skip counting and spacing entirely and go straight onto the
                // delivery chain.
                Enqueue(request, request.Summary, group: null);
                return;
            }

            var now = _clock.GetUtcNow();
            // A key last active more than the group window ago starts a new group, so its count
            // restarts at one and it may deliver at once.
            if (!_groups.TryGetValue(key, out var group) || now - group.LastActivity > Options.GroupWindow)
            {
                // The old one's timer has never fired and can no longer, because the
                // group it serviced is gone. Dispose it outright rather than letting
                // it sit out the minimum interval.
                group?.Pending?.Dispose();
                group = new Group(key, request.Severity);
                _groups[key] = group;
            }

            if (group.Severity != request.Severity)
            {
                // A change of severity takes the newest one and starts the count afresh.
                group.Severity = request.Severity;
                group.Count = 0;
            }

            group.Count++;
            group.LastActivity = now;
            group.Latest = request;
            // The summary is worked out now, from the count as it stands; with a summariser and
            // three arrivals in the window, the delivery says summarize(3) even if it is sent
            // later.
            group.LatestSummary = group.Count == 1 || (request.SummarizeGroup ?? group.SummarizeGroup) is not { } summarize
                ? request.Summary
                : summarize(group.Count);
            // Assigned after the summary is computed, so an arrival without its own summariser
            // still uses the one a previous arrival brought.
            group.SummarizeGroup = request.SummarizeGroup ?? group.SummarizeGroup;

            // A delivery is already scheduled for this group; it will carry this
            // latest arrival and its wording.
            if (group.Pending is not null)
            {
                return;
            }

            // Deliver at once unless this group's last delivery was too recent;
            // otherwise wait out the rest of the minimum interval.
            var wait = group.LastDeliveredAt is { } last ? now - last : TimeSpan.MaxValue;
            if (wait >= Options.MinimumInterval)
            {
                group.LastDeliveredAt = now;
                Enqueue(request, group.LatestSummary, group);
                return;
            }

            // One-shot timer for the remainder: with a 5 s interval and 2 s since the last
            // delivery, it fires in 3 s. Later arrivals only update Latest, which this timer then
            // delivers.
            group.Pending = _clock.CreateTimer(_ => Flush(group), null,
                Options.MinimumInterval - wait, Timeout.InfiniteTimeSpan);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Pending timers are disposed under the lock; a timer already firing then finds
            // _disposed set in Flush and does nothing.
            foreach (var group in _groups.Values)
            {
                group.Pending?.Dispose();
                group.Pending = null;
            }

            _groups.Clear();
        }

        // Outside the lock so that unsubscribing cannot wait on, or deadlock with, a notifier
        // raising Activated.
        _notifier.Activated -= OnNativeActivated;
    }

    /// <summary>
    /// Deliver a group's pending report. Internal for tests, which shorten the
    /// window without waiting on a timer; the timer calls it too, and the two
    /// cannot both act on it because whichever runs first clears it.
    /// </summary>
    internal void Flush(Group group)
    {
        lock (_sync)
        {
            if (_disposed || group.Pending is null)
            {
                return;
            }

            group.Pending.Dispose();
            group.Pending = null;

            // Another group may have taken over this key meanwhile. Delivering a
            // stale one's report would say something that stopped being true.
            if (!_groups.TryGetValue(group.Key, out var current) || !ReferenceEquals(current, group) || group.Latest is null)
            {
                return;
            }

            group.LastDeliveredAt = _clock.GetUtcNow();
            Enqueue(group.Latest, group.LatestSummary!, group);
        }
    }

    /// <summary>
    /// Deliver whatever is pending, without waiting for each group's interval.
    /// </summary>
    internal void FlushAll()
    {
        Group[] pending;
        lock (_sync)
        {
            // A snapshot, because Flush takes the lock itself and may find a group replaced
            // meanwhile.
            pending = [.. _groups.Values];
        }

        foreach (var group in pending)
        {
            Flush(group);
        }
    }

    /// <summary>
    /// Chains a delivery behind the ones already asked for. Called with the lock held.
    /// </summary>
    private void Enqueue(NotificationRequest request, NotificationSummary summary, Group? group)
    {
        var previous = _deliveries;
        // ContinueWith runs the next delivery whether the previous one faulted or not, so one
        // failure never stalls the chain; Unwrap makes the chain wait for the async delivery
        // itself.
        _deliveries = previous.ContinueWith(_ => DeliverAsync(request, summary, group),
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Announces one, then shows it natively unless Allalin is showing it in its own
    /// window, replacing the group's previous native notification where there was one.
    /// </summary>
    private async Task DeliverAsync(NotificationRequest request, NotificationSummary summary, Group? group)
    {
        Nullable<long> replacing;

        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Read under the lock because the previous delivery in the chain may just have set it.
            replacing = group?.NativeId;
        }

        try
        {
            // Raised before the in-app check, so in-app listeners hear every delivery even when no
            // native one follows.
            Presented?.Invoke(this, new NotificationPresentedEventArgs(
                request, summary, group?.Key, _clock.GetUtcNow()));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The notification \"{Title}\" could not be shown inside Allalin", summary.Title);
        }

        // Already on screen in Allalin's own window; a native one would say it twice.
        if (_showingInApp)
        {
            return;
        }

        var native = new NativeNotification(
            request.Severity,
            summary.Title,
            summary.Message,
            request.StaysUntilDismissed,
            request.ActionLabel,
            replacing);

        try
        {
            var id = await _notifier.ShowAsync(native).ConfigureAwait(false);
            // A platform with no identifier cannot report activations, so there is nothing to
            // remember.
            if (id is null)
            {
                return;
            }

            lock (_sync)
            {
                if (group is not null)
                {
                    group.NativeId = id.Value;
                }

                // An id the platform reuses for a replacement keeps its original place in the
                // queue but takes the newest action.
                Remember(id.Value, request.Action);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The system notification \"{Title}\" could not be shown", summary.Title);
        }
    }

    /// <summary>Drop the oldest actions once there are too many, so it cannot grow without bound.</summary>
    private void Remember(long id, Action? action)
    {
        if (!_actions.ContainsKey(id))
        {
            _actionOrder.Enqueue(id);
        }

        _actions[id] = action!;

        // At least one is always kept, even if the option is zero or negative.
        while (_actionOrder.Count > Math.Max(1, Options.MostActionsRemembered))
        {
            _actions.Remove(_actionOrder.Dequeue());
        }
    }

    private void OnNativeActivated(object? sender, NotificationActivatedEventArgs args)
    {
        Action? action;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // An unknown or already-dropped id leaves action null; Allalin is still brought
            // forward.
            _actions.TryGetValue(args.NotificationId, out action);
        }

        // Comes off the platform's own thread. Bringing Allalin forward touches the
        // window, and so do the actions a notification offers; so both happen on the
        // application's thread, which is the only one the user interface accepts
        // that on.
        _dispatcher.Post(() => RunActivation(action));
    }

    private void RunActivation(Action? action)
    {
        try
        {
            Activated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Allalin could not be brought forward from a notification");
        }

        if (action is null)
        {
            return;
        }

        // Only once brought forward, because the window has to be there to show
        // whatever the action opens.
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The action a notification offered failed");
        }
    }

    /// <summary>
    /// One story the user might hear more than once: every notification with the
    /// same group key inside the group window is one of these.
    /// </summary>
    internal sealed class Group
    {
        public Group(string key, NotificationSeverity severity)
        {
            Key = key;
            Severity = severity;
        }

        public string Key { get; }

        public NotificationSeverity Severity { get; set; }

        public int Count { get; set; }

        /// <summary>
        /// The latest arrival, on <see cref="TimeProvider"/>'s clock rather than the system
        /// one, so a test driving time forward drives this with it.
        /// </summary>
        public DateTimeOffset LastActivity { get; set; }

        /// <summary>
        /// When this group last delivered, on the same clock; <see langword="null"/> before the first.
        /// </summary>
        public DateTimeOffset? LastDeliveredAt { get; set; }

        public long? NativeId { get; set; }

        public ITimer? Pending { get; set; }

        /// <summary>The most recent arrival, kept so the delivery has something to say.</summary>
        public NotificationRequest? Latest { get; set; }

        /// <summary>
        /// What the pending delivery says, computed when it was <em>asked for</em>
        /// rather than when it is sent.
        /// </summary>
        public NotificationSummary LatestSummary { get; set; }

        /// <summary>
        /// How the group words itself once it holds more than one, carried from the
        /// most recent arrival that offered one.
        /// </summary>
        public Func<int, NotificationSummary>? SummarizeGroup { get; set; }
    }
}
