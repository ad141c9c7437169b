using System.Globalization;
using Microsoft.Extensions.Logging;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Records what the user did — every mutation attempt, every transfer that ended, every connection
/// changed — and answers the activity log's queries.
///
/// A record is written on a background task chain, in the order the events were recorded and — two
/// events in the same instant — in the order <c>Record</c> was called. The chain never runs under a
/// lock and never on the UI thread. Failures are logged and swallowed: if the log cannot be written,
/// the result it recorded still stands, which is what the caller — which is mid-way through showing the
/// result — needs.
/// </summary>
public sealed class ActivityLog : IDisposable
{
    /// <summary>The settings key the retention choice is remembered under.</summary>
    public const string RetentionKey = "settings.activity.retentionDays";

    /// <summary>Kept when nothing has been chosen: three months.</summary>
    public const int DefaultRetentionDays = 90;

    /// <summary>The most entries the log holds once pruning has run. Ninety days of heavy use stays far below this.</summary>
    public const int MaximumEntries = 50_000;

    /// <summary>Prune every this many records instead of on every one — writing burst-times cost a scan each.</summary>
    public const int PruneEvery = 200;

    /// <summary>The retention choices the window offers; the remembered value never holds anything else.</summary>
    public static IReadOnlyList<int> RetentionChoices { get; } = [7, 30, 90, 365];

    private readonly object _sync = new();
    private readonly ActivityLogStore _store;
    private readonly ILogger<ActivityLog> _logger;
    private readonly UiStateStore? _settings;
    private readonly Func<Guid, CancellationToken, Task<string?>>? _labelFor;
    private readonly TimeProvider _time;

    private Task _writes = Task.CompletedTask;
    private int _writesSincePrune;
    private int _retentionDays = DefaultRetentionDays;
    private long _lastTicks;
    private bool _disposed;

    public ActivityLog(
        ActivityLogStore store,
        ILogger<ActivityLog> logger,
        UiStateStore? settings = null,
        Func<Guid, CancellationToken, Task<string?>>? labelFor = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(logger);
        _store = store;
        _logger = logger;
        _settings = settings;
        _labelFor = labelFor;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Raised, on a background thread, after a record has been stored.</summary>
    public event EventHandler? Recorded;

    /// <summary>Raised, on a background thread, with each record once it has been stored.</summary>
    public event EventHandler<ActivityLogEntry>? EntryRecorded;

    /// <summary>The retention currently in force, in days.</summary>
    public int RetentionDays { get { lock (_sync) return _retentionDays; } }

    /// <summary>Every write recorded so far; tests wait on this instead of sleeping.</summary>
    internal Task WritesInFlight { get { lock (_sync) return _writes; } }

    /// <summary>True when <paramref name="days"/> is one of the offered retention choices.</summary>
    public static bool IsRetentionChoice(int days) => RetentionChoices.Contains(days);

    /// <summary>
    /// Records one event. Returns immediately; the write happens on a background task chain. Records are
    /// timestamped here, in call order, and the store orders by that timestamp — so a transfer that was
    /// started before the connection closed reads before the closing record.
    /// </summary>
    /// <param name="connectionLabel">Written with the record when given; otherwise read from the
    /// registry (off the UI thread) once the write runs, when the registry still holds what was closed.</param>
    public void Record(
        ActivityKind kind,
        ActivityOutcome outcome,
        string message,
        Guid? connectionId = null,
        string? connectionLabel = null,
        string? subject = null,
        IEnumerable<string>? secrets = null)
    {
        var occurredAt = _time.GetUtcNow();
        // Blank secrets are dropped before writing. When no secrets are given the array stays
        // null, and the null-forgiving operator below passes that null through unchanged.
        var seen = secrets is null ? null : secrets.Where(secret => !string.IsNullOrEmpty(secret)).ToArray();

        lock (_sync)
        {
            // Once disposed, new events are silently ignored, but writes already chained keep
            // running.
            if (_disposed) return;
            // Timestamps are forced to rise strictly by at least one tick. Two calls in the same
            // instant at tick T get T and T+1, and a clock that steps back still orders after the
            // last record, so the store's timestamp order matches call order.
            if (occurredAt.UtcTicks <= _lastTicks)
                occurredAt = new DateTimeOffset(_lastTicks + 1, TimeSpan.Zero);
            _lastTicks = occurredAt.UtcTicks;
            var previous = _writes;
            // Each write awaits the one before it, and the chain is swapped inside the lock so no
            // two calls can link to the same predecessor. The write starts on the pool: called
            // directly, it ran up to its first wait under this lock on the caller's thread.
            _writes = Task.Run(() => WriteAfterAsync(previous, occurredAt, kind, outcome, message, connectionId, connectionLabel, subject, seen!));
        }
    }

    /// <summary>Finds records by when, outcome, what they relate to, and how many to return.</summary>
    public Task<IReadOnlyList<ActivityLogEntry>> QueryAsync(ActivityLogQuery query, CancellationToken cancellationToken = default)
        => _store.QueryAsync(query, cancellationToken);

    /// <summary>
    /// Reads the remembered retention, once, when the window starts. Missing, malformed, and
    /// out-of-range values keep the default; a read failure keeps the default quietly.
    /// </summary>
    public async Task LoadRetentionAsync(CancellationToken cancellationToken = default)
    {
        if (_settings is null) return;
        try
        {
            var values = await _settings.LoadAsync(RetentionKey, cancellationToken);
            // NumberStyles.None rejects signs, spaces inside the number and separators; together
            // with the choice check, a stored "-7" or "45" leaves the default in place.
            if (values.TryGetValue(RetentionKey, out var text)
                && int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var days)
                && IsRetentionChoice(days))
            {
                lock (_sync) _retentionDays = days;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ioException)
        {
            _logger.LogWarning(ioException, "The stored activity log retention could not be read, so {Days} days is kept", DefaultRetentionDays);
        }
    }

    /// <summary>
    /// Sets the retention. The value is applied and pruned to immediately — even when it cannot be
    /// remembered, in which case the return value is false and the value holds for this run only.
    /// </summary>
    public async Task<bool> SetRetentionAsync(int days, CancellationToken cancellationToken = default)
    {
        if (!IsRetentionChoice(days))
            throw new ArgumentOutOfRangeException(nameof(days), days, "That is not a retention Allalin offers.");

        // The new value is applied before the save is attempted, so a failed save still takes
        // effect for this run.
        lock (_sync) _retentionDays = days;

        var remembered = true;
        if (_settings is not null)
        {
            try { await _settings.SetAsync(RetentionKey, days.ToString(CultureInfo.InvariantCulture), cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ioException)
            {
                _logger.LogWarning(ioException, "The activity log retention could not be remembered");
                remembered = false;
            }
        }

        await PruneAsync(cancellationToken);
        return remembered;
    }

    /// <summary>
    /// Removes records past their retention and enforces the entry cap. Returns how many were removed — a
    /// failure is logged and reported as zero rather than surfaced, because the pruning attempt is itself
    /// the user's answer and it would otherwise look like the attempt failed.
    /// </summary>
    public async Task<int> PruneAsync(CancellationToken cancellationToken = default)
    {
        int retention;
        lock (_sync) retention = _retentionDays;
        try
        {
            // The cutoff is taken at prune time. With 30 days' retention, anything older than now
            // minus 30 days goes, and the store also trims to 50,000 entries.
            var removed = await _store.PruneAsync(_time.GetUtcNow().AddDays(-retention), MaximumEntries, cancellationToken);
            if (removed > 0) _logger.LogInformation("Pruned {Count} activity log entries past their retention", removed);
            return removed;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ioException)
        {
            _logger.LogWarning(ioException, "Old activity log entries could not be pruned");
            return 0;
        }
    }

    /// <summary>
    /// Stops accepting new events. Records already accepted are still written, so nothing the user did is
    /// lost by closing.
    /// </summary>
    public void Dispose()
    {
        Task writes;
        lock (_sync)
        {
            _disposed = true;
            writes = _writes;
        }

        // The writes run on the pool, so they are waited for here, before the store and its folder go.
        writes.Wait();
    }

    private async Task WriteAfterAsync(
        Task previous,
        DateTimeOffset occurredAt,
        ActivityKind kind,
        ActivityOutcome outcome,
        string message,
        Guid? connectionId,
        string? connectionLabel,
        string? subject,
        string[] secrets)
    {
        // A faulted or cancelled earlier write must not stop later ones; the wait is only there to
        // keep the order.
        try { await previous.ConfigureAwait(false); }
        catch (Exception) { }

        ActivityLogEntry entry;
        try
        {
            var label = connectionLabel;
            // An empty id is treated as having no connection, so no label lookup is made for it.
            if (label is null && connectionId is { } id && id != Guid.Empty && _labelFor is not null)
                label = await LabelForAsync(id).ConfigureAwait(false);

            entry = ActivityLogEntry.Create(occurredAt, kind, outcome, message, connectionId, label, subject, secrets);
            await _store.AppendAsync(entry).ConfigureAwait(false);
        }
        catch (Exception ioException)
        {
            // Only the exception type is logged, not the exception itself, because the message or
            // data could contain the record's text or secrets.
            _logger.LogWarning("A {Kind} activity ({Outcome}) could not be written to the activity log: {ExceptionType}", kind, outcome, ioException.GetType().Name);
            return;
        }

        bool prune;
        lock (_sync)
        {
            _writesSincePrune++;
            // The counter counts successful writes only; every 200th triggers a prune, and because
            // the write chain waits on this, later records queue behind it.
            prune = _writesSincePrune >= PruneEvery;
            if (prune) _writesSincePrune = 0;
        }
        // This prune runs with no cancellation token and reports its own failures, so a failed
        // prune never prevents the events below from firing.
        if (prune) await PruneAsync().ConfigureAwait(false);

        try
        {
            Recorded?.Invoke(this, EventArgs.Empty);
            EntryRecorded?.Invoke(this, entry);
        }
        catch (Exception callerException)
        {
            _logger.LogWarning(callerException, "A listener to the activity log failed");
        }
    }

    private async Task<string?> LabelForAsync(Guid connectionId)
    {
        // The lookup runs without a cancellation token, so an accepted record is never dropped by
        // a cancelled caller; a failed lookup just leaves the label empty.
        try { return await _labelFor!(connectionId, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ioException)
        {
            _logger.LogDebug(ioException, "The label of connection {ConnectionId} could not be read", connectionId);
            return null;
        }
    }
}
