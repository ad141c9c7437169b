using CommunityToolkit.Mvvm.ComponentModel;

using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The <see cref="StatusFooterViewModel">sidebar's</see> Sync section: whether a sync is running right now,
/// and how the last one ended.
/// </summary>
/// <remarks>
/// <see cref="Allalin.Data.SyncSession"/> raises the same announcements for both ways a sync begins - by
/// hand and on the timer - so one widget can watch them without either pass knowing it is being watched.
/// <para/>
/// Both events are announced from the session's lifecycle gate, which is not a UI thread: every
/// observable change below hops to the UI thread first, through <see cref="IUiDispatcher"/>, exactly as
/// <see cref="ProvidersViewModel"/> and the other async view models here do.
/// </remarks>
public partial class SyncStatusViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Shown while the last pass found nothing it owed, or nothing runs at all. The indicator dot's
    /// color (<see cref="StatusIndicatorConverter"/>) follows which of these three this is, so a string
    /// comparison there is deliberate - the text is the single source of it.
    /// </summary>
    public static string IdleText => Localized.Of("Sync: idle");

    /// <summary>Shown while a pass is weighing (or carrying out) what is left between the local folder and the remote.</summary>
    public static string SyncingText => Localized.Of("Sync: syncing");

    /// <summary>Shown while a pass ended because this computer appeared offline.</summary>
    public static string OfflineText => Localized.Of("Sync: waiting for a network");

    public static string IdleDetail => Localized.Of("Allalin is not syncing anything right now.");
    public static string SyncingDetail => Localized.Of("Allalin is weighing this Connection's files against what was last synced.");

    private readonly IUiDispatcher _dispatcher;

    private readonly SyncScheduler? _scheduler;
    private readonly Allalin.Data.SyncSession _session;
    private bool _disposed;

    /// <summary>
    /// <paramref name="scheduler"/>, when <see langword="null"/>, watches only the session: a view model
    /// composed without one has no scheduler to be subscribed to.
    /// </summary>
    public SyncStatusViewModel(
        Allalin.Data.SyncSession session,
        IUiDispatcher dispatcher,
        SyncScheduler? scheduler = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(dispatcher);

        _session = session;
        _dispatcher = dispatcher;
        _scheduler = scheduler;

        // The initial state is read from the session directly. A sync already running when this is
        // built would otherwise read idle until its next announcement.
        IndicatorText = session.IsRunning ? SyncingText : IdleText;
        DetailText = session.IsRunning ? SyncingDetail : IdleDetail;

        // Handlers stay attached until Dispose removes them. Until then the session's events hold
        // a reference to this view model.
        _session.SyncSessionStarted += OnSyncSessionStarted;
        _session.SyncSessionCompleted += OnSyncSessionCompleted;

        if (_scheduler is not null)
        {
            _scheduler.SweepCompleted += OnSweepCompleted;
        }

        RedrawWhenTheLanguageChanges();
    }

    /// <summary>
    /// The line shown next to the indicator dot. Only ever one of <see cref="SyncingText"/>,
    /// <see cref="OfflineText"/> and <see cref="IdleText"/>, so
    /// <see cref="StatusIndicatorConverter"/>'s color mapping (idle / syncing / offline) stays exhaustive
    /// by string alone, without needing to be handed the severity alongside the text.
    /// </summary>
    [ObservableProperty]
    public partial string IndicatorText { get; private set; }

    /// <summary>The longer line beneath the indicator: what is running, or how the last sync ended.</summary>
    [ObservableProperty]
    public partial string? DetailText { get; private set; }

    /// <summary>True while a sync is running.</summary>
    [ObservableProperty]
    public partial bool IsSyncing { get; private set; }

    /// <summary>
    /// Stops listening. Idempotent: <see cref="StatusFooterViewModel"/> disposes this exactly once, but
    /// copying <see cref="SettingsTabs"/>'s own <c>Dispose</c> shape rather than abbreviating it is the
    /// cheap bit of future-proofing.
    /// </summary>
    public void Dispose()
    {
        // A second call returns here, so the handlers are never removed twice.
        if (_disposed)
        {
            return;
        }

        // Set before unsubscribing. Changes already posted to the UI thread see the flag and are
        // dropped in Apply.
        _disposed = true;

        _session.SyncSessionStarted -= OnSyncSessionStarted;
        _session.SyncSessionCompleted -= OnSyncSessionCompleted;

        if (_scheduler is not null)
        {
            _scheduler.SweepCompleted -= OnSweepCompleted;
        }
    }

    /// <summary>What a finished sync's outcome reads as in <see cref="DetailText"/>.</summary>
    public static string CompletedDetail(Allalin.Data.SyncSessionResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A session that did not run is reported as offline, whatever else the result holds.
        if (!result.Ran)
        {
            return "The last sync did not run, because this computer appeared to be offline.";
        }

        var owed = result.Operations.Count;

        if (owed == 0)
        {
            return "The last sync found everything already in step.";
        }

        // Counts operations still owed, for example 1 gives "1 item" and 3 gives "3 items".
        return $"The last sync found {owed} {(owed == 1 ? "item" : "items")} still owed.";
    }

    private void Apply(Action change)
    {
        // The disposed check runs on the UI thread when the change executes, not when it is
        // posted. It therefore catches a Dispose that lands in between.
        _dispatcher.Post(() =>
        {
            if (_disposed)
            {
                // A sync that finished after this widget stopped listening has nothing left to say here.
                return;
            }

            change();
        });
    }

    private void OnSweepCompleted(object? sender, SyncSweepCompletedEventArgs announced)
    {
        Apply(() =>
        {
            // A session still running outranks the end of a sweep. The indicator stays on syncing
            // until that session completes.
            if (_session.IsRunning)
            {
                return;
            }

            IsSyncing = false;

            // A sweep held back because this computer appeared offline reads the same way as a session
            // skipped for that reason.
            IndicatorText = announced.AnythingWasHeldBecauseOffline
                ? OfflineText
                : IdleText;
            // DetailText is left as it was: the scheduler announces a sweep, not a detail worth replacing
            // the session's own last word with.
        });
    }

    private void OnSyncSessionCompleted(object? sender, Allalin.Data.SyncSessionCompletedEventArgs announced)
    {
        Apply(() =>
        {
            // Read live from the session rather than from the event, since another pass may
            // already have started.
            IsSyncing = _session.IsRunning;

            if (IsSyncing)
            {
                // A pass still in flight (Sync now, when the timer's pass is the one that just finished,
                // or vice versa): the indicator stays on "syncing" rather than flickering idle between
                // two back-to-back passes.
                return;
            }

            // The outcome itself, not its detail, is what chooses the line the indicator names: an
            // offline pass ran no loop to learn anything with.
            var offline = announced.Outcome == Allalin.Data.SyncSessionOutcome.HeldBecauseOffline;
            IndicatorText = offline ? OfflineText : IdleText;

            // A completion with no result falls back to the idle detail rather than keeping the
            // syncing one.
            DetailText = announced.Result is { } result
                ? CompletedDetail(result)
                : IdleDetail;
        });
    }

    private void OnSyncSessionStarted(object? sender, Allalin.Data.SyncSessionStartedEventArgs announced)
    {
        Apply(() =>
        {
            // All three change together, so the indicator, its detail and IsSyncing never disagree
            // once the change has run.
            IsSyncing = true;
            IndicatorText = SyncingText;
            DetailText = SyncingDetail;
        });
    }
}
