using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>What the notification region shows and how each card leaves the screen (ADR-061).</summary>
public sealed class NotificationCenterViewModel : ViewModelBase, IDisposable, IAsyncDisposable
{
    /// <summary>What the area is called, for screen readers.</summary>
    public static string RegionText => Localized.Of("Notifications");

    /// <summary>How many notifications are on screen at once -- the overflow rule's limit (ADR-061).</summary>
    internal const int MostCardsShown = 4;

    /// <summary>How long an ordinary notification stays before it leaves on its own (ADR-061).</summary>
    internal static readonly TimeSpan DismissAfter = TimeSpan.FromSeconds(8);

    /// <summary>How often the timestamps are re-read -- a timestamp drifts, a card is not told about it elsewhere (ADR-061).</summary>
    internal static readonly TimeSpan TimestampRefreshInterval = TimeSpan.FromSeconds(30);

    private readonly SystemNotifications _notifications;
    private readonly IUiDispatcher _dispatcher;
    private readonly SystemClipboard? _clipboard;
    private readonly TimeProvider _clock;
    private readonly ILogger<NotificationCenterViewModel> _logger;
    private readonly ITimer _timestamps;
    private readonly Dictionary<NotificationCardViewModel, ITimer> _dismissals = [];
    private bool _disposed;

    public NotificationCenterViewModel(
        SystemNotifications notifications, IUiDispatcher dispatcher,
        SystemClipboard? clipboard = null, TimeProvider? timeProvider = null,
        ILogger<NotificationCenterViewModel>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(notifications);
        ArgumentNullException.ThrowIfNull(dispatcher);
        _notifications = notifications;
        _dispatcher = dispatcher;
        _clipboard = clipboard;
        _clock = timeProvider ?? TimeProvider.System;
        _logger = logger ?? NullLogger<NotificationCenterViewModel>.Instance;
        // The timer fires on a pool thread, so the refresh is posted to the UI dispatcher before
        // touching the cards.
        _timestamps = _clock.CreateTimer(
            _ => _dispatcher.Post(RefreshTimestamps), null, TimestampRefreshInterval, TimestampRefreshInterval);
        _notifications.Presented += OnPresented;
        RedrawWhenTheLanguageChanges();
    }

    public ObservableCollection<NotificationCardViewModel> Cards { get; } = [];

    public bool HasCards => Cards.Count > 0;

    public bool IsWindowActive
    {
        get => _notifications.IsShowingInApp;
        set => _notifications.IsShowingInApp = value;
    }

    /// <summary>What opens a card's folder in the file manager (ADR-062).</summary>
    /// <returns>Whether a file manager could be told to open it.</returns>
    public Func<string, Task<bool>>? FolderOpener { get; set; }

    /// <summary>A card only offers to open a folder where the shell can do it (ADR-062).</summary>
    internal bool CanOpenFolders => FolderOpener is not null;

    internal void Present(NotificationPresentedEventArgs presented)
    {
        // A notification posted before disposal can still arrive afterwards and is then ignored.
        if (_disposed)
            return;
        NotificationCardViewModel card;
        // A card with a known group key is reused and moved to the top instead of adding a new
        // card, so a key shows at most once.
        if (presented.GroupKey is { } key && FindGroup(key) is { } existing)
        {
            existing.Adopt(presented);
            Cards.Move(Cards.IndexOf(existing), 0);
            card = existing;
        }
        else
        {
            card = new NotificationCardViewModel(this, presented);
            Cards.Insert(0, card);
            // Newest cards go first, so the oldest at the end is dropped until four remain.
            while (Cards.Count > MostCardsShown)
                Forget(Cards[^1]);
        }

        // Every presentation, new or grouped, restarts the timestamp from its own ShownAt and
        // reschedules the dismissal.
        card.RefreshTimestamp(_clock.GetUtcNow());
        ScheduleDismissal(card, presented.Request.StaysUntilDismissed);
        OnPropertyChanged(nameof(HasCards));
    }

    internal void Dismiss(NotificationCardViewModel card)
    {
        // A timer or a command can reach a card that has already left; this makes a second
        // dismissal do nothing.
        if (!Cards.Contains(card))
            return;
        Forget(card);
        OnPropertyChanged(nameof(HasCards));
    }

    /// <summary>A copy or an expansion is something the person chose to look at -- their decision is
    /// not timed (ADR-061).</summary>
    internal void KeepOpen(NotificationCardViewModel card)
    {
        if (_dismissals.Remove(card, out var timer))
            timer.Dispose();
    }

    /// <summary>Runs a card's action; a failing action is logged rather than thrown (ADR-061).</summary>
    internal void Run(Action? action)
    {
        if (action is null)
            return;
        try
        {
            action();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The action a notification offered failed");
        }
    }

    /// <summary>Reports rather than throws -- a broken clipboard is not something to surface on every
    /// card, and the card stays on screen so nothing is lost (ADR-061).</summary>
    internal async Task<bool> CopyAsync(string text)
    {
        if (_clipboard is null)
            return false;
        try
        {
            // A false result from the clipboard is passed on like a failure, so the card does not
            // show it as copied.
            return await _clipboard.SetTextAsync(text);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A notification's detail could not be copied");
            return false;
        }
    }

    /// <summary>Reports rather than throws -- a folder that cannot be opened is not something to
    /// surface on every card (ADR-062). The path is the integration's own value, so it is not logged.</summary>
    internal async Task<bool> OpenFolderAsync(string folder)
    {
        // The opener is read once so a change to FolderOpener during the await cannot swap it
        // midway.
        var opener = FolderOpener;
        if (opener is null)
            return false;
        try
        {
            var opened = await opener(folder);
            if (!opened)
                _logger.LogWarning("A notification's folder could not be opened in the file manager");
            return opened;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A notification's folder could not be opened");
            return false;
        }
    }

    internal void RefreshTimestamps()
    {
        var now = _clock.GetUtcNow();
        foreach (var card in Cards)
            card.RefreshTimestamp(now);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set first so a repeated Dispose or a late Present returns early.
        _disposed = true;
        _notifications.Presented -= OnPresented;
        _timestamps.Dispose();
        // Every pending dismissal timer is released so none fires into a disposed center.
        foreach (var timer in _dismissals.Values)
            timer.Dispose();
        _dismissals.Clear();
        StopRedrawingWhenTheLanguageChanges();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();
        var now = _clock.GetUtcNow();
        foreach (var card in Cards)
        {
            // Both the localized labels and the relative timestamp depend on the language, so each
            // card is redrawn with one shared time.
            card.RefreshLocalizedText();
            card.RefreshTimestamp(now);
        }
    }

    private void OnPresented(object? sender, NotificationPresentedEventArgs presented) =>
        _dispatcher.Post(() => Present(presented));

    private NotificationCardViewModel? FindGroup(string key)
    {
        foreach (var card in Cards)
            if (string.Equals(card.GroupKey, key, StringComparison.Ordinal))
                return card;
        return null;
    }

    private void ScheduleDismissal(NotificationCardViewModel card, bool staysUntilDismissed)
    {
        // Any previous timer for this card is removed first, so a regrouped card never holds two
        // timers.
        KeepOpen(card);
        if (staysUntilDismissed)
            return;
        // A one-shot timer: eight seconds after presentation, with no period.
        _dismissals[card] = _clock.CreateTimer(
            _ => _dispatcher.Post(() => DismissIfStillTimed(card)),
            null, DismissAfter, Timeout.InfiniteTimeSpan);
    }

    private void DismissIfStillTimed(NotificationCardViewModel card)
    {
        // The timer callback is posted, so by the time it runs the card may have been kept open or
        // regrouped; only a card whose timer entry still exists is dismissed.
        if (_dismissals.ContainsKey(card))
            Dismiss(card);
    }

    /// <summary>Both the overflow rule and a dismissal leave through the same door, so a card that left
    /// either way cannot be left holding a timer or a grouping entry (ADR-061).</summary>
    private void Forget(NotificationCardViewModel card)
    {
        // The timer is removed before the card, so a callback already in flight finds no entry and
        // does nothing.
        KeepOpen(card);
        Cards.Remove(card);
    }
}
