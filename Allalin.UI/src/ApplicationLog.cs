using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// The one place everything Allalin does is recorded — which the Application Logs screen then reads.
/// <para>
/// Components record what happens with <see cref="Record"/> and forget about it. Recording is synchronous,
/// never waits on the disk, and never throws: an event is set onto an in-memory queue of limited size that a
/// single task writes from, so a transfer that fails a thousand times drops the entries that do not fit with
/// a note rather than stalling the transfer or taking the app down with it.
/// </para>
/// <para>
/// Retention is enforced here, not by whoever reads the table: entries past the retention are removed every
/// few hundred written entries and whenever the retention changes, and the table is capped besides — lowering
/// the retention says what it means, immediately.
/// </para>
/// </summary>
public sealed class ApplicationLog : IDisposable, IAsyncDisposable
{
    /// <summary>The preference key the chosen retention is remembered under — chosen once, never asked again.</summary>
    public const string RetentionKey = "settings.applicationLogs.retentionDays";

    /// <summary>The preference key a screen's attention is remembered under.</summary>
    public const string AcknowledgedKey = "applicationLogs.errorsAcknowledgedUntil";

    /// <summary>The retention until the user says otherwise — a month of history costs nothing worth arguing about.</summary>
    public const int DefaultRetentionDays = 30;

    /// <summary>
    /// The longest the table is ever allowed to get, whatever the retention says. A busy machine can write
    /// thousands of entries a day, and a retention of a year is otherwise a file nobody asked for.
    /// </summary>
    public const int MaximumEntries = 100_000;

    /// <summary>How many written entries pass between prunes — size, not time, because writes are what costs.</summary>
    public const int PruneEvery = 500;

    /// <summary>
    /// How many events may wait behind the writer before new ones are dropped instead. A dropped entry is
    /// counted and reported rather than quietly lost, so the log says when it missed something.
    /// </summary>
    public const int QueueCapacity = 10_000;

    /// <summary>How many entries one write carries — a burst is one transaction, not five thousand.</summary>
    public const int BatchSize = 250;

    /// <summary>
    /// How close together an identical record — same severity, category, source, code, message, target,
    /// details and connection — must land to be folded into the one already written. A burst of the same
    /// failure collapses into one entry. Outside the window the record is kept, because a handshake failure
    /// ten minutes later is news again rather than a repeat.
    /// </summary>
    public static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(2);

    /// <summary>How long a connection's display name is remembered, so a busy one is not re-read per entry.</summary>
    public static readonly TimeSpan LabelCacheLifetime = TimeSpan.FromMinutes(1);

    /// <summary>The retention choices the preferences screen offers — a small set of honest amounts, not a free number.</summary>
    public static IReadOnlyList<int> RetentionChoices { get; } = [1, 7, 30, 90, 365];

    private static readonly TimeSpan DisposeWait = TimeSpan.FromSeconds(5);

    private sealed record Pending(ApplicationLogEvent Event, DateTimeOffset OccurredAt, int ThreadId, TaskCompletionSource? Flushed);

    /// <summary>
    /// The channel itself is unbounded; the limit is QueueCapacity, enforced by the _pending count
    /// under _sync, so TryWrite in Record never fails or waits. A single reader lets the pump be
    /// the only consumer.
    /// </summary>
    private readonly Channel<Pending> _queue = Channel.CreateUnbounded<Pending>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    private readonly object _sync = new();
    private readonly ApplicationLogStore _store;
    private readonly ILogger<ApplicationLog> _logger;
    private readonly UiStateStore? _settings;
    private readonly Func<Guid, CancellationToken, Task<string?>>? _labelFor;
    private readonly TimeProvider _time;
    private readonly Task _pump;
    /// <summary>
    /// Duplicate key to the ticks of its last accepted record; trimmed in ForgetOldRepeats once it
    /// passes 4096 keys.
    /// </summary>
    private readonly Dictionary<string, long> _recent = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed weakly, so a recorded exception does not outlive its own collection just because it
    /// was logged.
    /// </summary>
    private readonly ConditionalWeakTable<Exception, object> _recordedFailures = new();
    /// <summary>
    /// Touched only from the pump, which is the single reader, so it needs no lock.
    /// </summary>
    private readonly Dictionary<Guid, (string? Label, long At)> _labels = [];
    /// <summary>
    /// The last timestamp handed out, in UTC ticks; every accepted record gets a strictly larger
    /// one.
    /// </summary>
    private long _lastTicks;
    /// <summary>
    /// Accepted but not yet written; raised in Record, lowered per batch in WriteAsync even when
    /// the write fails, so a failing disk cannot hold the queue at capacity.
    /// </summary>
    private int _pending;
    private int _dropped;
    /// <summary>
    /// Drops not yet reported by ReportDrops; reset each time a report is recorded, while _dropped
    /// keeps the total.
    /// </summary>
    private int _droppedSinceReport;
    private int _duplicates;
    private int _writesSincePrune;
    private int _retentionDays = DefaultRetentionDays;
    private DateTimeOffset? _acknowledgedUntil;
    private bool _disposed;

    public ApplicationLog(
        ApplicationLogStore store,
        ILogger<ApplicationLog> logger,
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
        // The pump starts at construction and runs until the channel completes on dispose.
        _pump = Task.Run(PumpAsync);
    }

    /// <summary>
    /// Entries were written — raised once per batch after it is readable, carrying the new entries, so a
    /// listening screen can decide whether they are worth a fresh read.
    /// </summary>
    public event EventHandler<ApplicationLogEntriesEventArgs>? EntriesRecorded;

    /// <summary>The table shrank without a batch arriving — old entries were removed or the log was cleared.</summary>
    public event EventHandler? Pruned;

    /// <summary>The retention, in days — read from the preference store once at startup and changed on the screen.</summary>
    public int RetentionDays
    {
        get { lock (_sync) return _retentionDays; }
    }

    /// <summary>When a screen's attention request was acknowledged, if it has been.</summary>
    public DateTimeOffset? AcknowledgedUntil
    {
        get { lock (_sync) return _acknowledgedUntil; }
    }

    /// <summary>How many entries have been dropped because they arrived faster than they could be written.</summary>
    public int Dropped => Volatile.Read(ref _dropped);

    /// <summary>How many identical records were folded into one already written, since startup.</summary>
    public int DuplicatesIgnored => Volatile.Read(ref _duplicates);

    /// <summary>The clock Allalin timestamps with, and that a screen describes recency with.</summary>
    public TimeProvider Time => _time;

    /// <summary>Whether <paramref name="days"/> is one of <see cref="RetentionChoices"/>.</summary>
    public static bool IsRetentionChoice(int days) => RetentionChoices.Contains(days);

    /// <summary>
    /// Records one event for the Application Logs screen.
    /// <para>
    /// Synchronous, non-blocking and exception-free by contract — it is called from the thread that has just
    /// failed, which may be a transfer worker nobody is watching. If the event cannot be taken, it is counted.
    /// </para>
    /// </summary>
    public bool Record(ApplicationLogEvent logEvent)
    {
        ArgumentNullException.ThrowIfNull(logEvent);

        // Taken before the lock; the instant is made distinct and monotonic under the lock below.
        var now = _time.GetUtcNow();
        // Built outside the lock, since joining the strings needs none of the shared state.
        var key = DuplicateKey(logEvent);

        lock (_sync)
        {
            if (_disposed)
            {
                return false;
            }

            if (logEvent.Exception is { } failure)
            {
                // One failure, one entry — however many layers rethrew it and handlers logged it on the way up.
                if (_recordedFailures.TryGetValue(failure, out _))
                {
                    _duplicates++;
                    return false;
                }

                // The exception is marked before the window and capacity checks, so one that is
                // then refused as a repeat or dropped for a full queue is still refused if
                // recorded again.
                _recordedFailures.AddOrUpdate(failure, Seen);
            }

            // Example: the first record at 10:00:00.0, a repeat at 10:00:01.5 is folded; the next
            // one at 10:00:03.0 is kept because the time is measured from the last kept record. A
            // folded repeat does not restart the window.
            if (_recent.TryGetValue(key, out var previous) && now.UtcTicks - previous < DuplicateWindow.Ticks)
            {
                _duplicates++;
                return false;
            }

            _recent[key] = now.UtcTicks;
            // Only keys at least DuplicateWindow old are removed, so more than 4096 keys all
            // inside the window stay and are rescanned on each record.
            if (_recent.Count > 4096)
            {
                ForgetOldRepeats(now.UtcTicks);
            }

            // Checked after the duplicate bookkeeping, so a dropped record still counts as the
            // latest of its kind and its repeats within the window are folded rather than dropped.
            if (_pending >= QueueCapacity)
            {
                _dropped++;
                _droppedSinceReport++;
                return false;
            }

            // A distinct timestamp per record, whatever the clock says: Keyset pagination orders by time and
            // breaks a tie with an id, but ties are still ties, and two of them would be two opinions about
            // which came first. A clock that jumps backwards must not move the log backwards either.
            var occurredAt = now.UtcTicks <= _lastTicks
                ? new DateTimeOffset(_lastTicks + 1, TimeSpan.Zero)
                : now;
            // Example: two records in the same tick T get T and T + 1; after a clock step back to
            // T − 100, the next gets T + 2.
            _lastTicks = occurredAt.UtcTicks;
            _pending++;
            // Done under the lock so queue order matches timestamp order.
            _queue.Writer.TryWrite(new Pending(logEvent, occurredAt, Environment.CurrentManagedThreadId, null));
        }

        return true;
    }

    /// <summary>Convenience for the common case of a message, an optional target and an optional failure.</summary>
    public bool Record(
        ApplicationLogSeverity severity,
        ApplicationLogCategory category,
        string source,
        string eventCode,
        string message,
        string? target = null,
        string? details = null,
        Guid? connectionId = null,
        string? connectionLabel = null,
        Exception? exception = null)
        => Record(new ApplicationLogEvent(severity, category, source, eventCode, message)
        {
            Target = target,
            Details = details,
            ConnectionId = connectionId,
            ConnectionLabel = connectionLabel,
            Exception = exception,
        });

    /// <summary>
    /// Waits until everything recorded before this call has been written. For shutdown and for tests —
    /// ordinary code should never need this, which is the whole point of recording asynchronously.
    /// </summary>
    public Task FlushAsync()
    {
        var marker = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        lock (_sync)
        {
            // After completion the channel refuses writes; waiting on a marker that will never be written
            // hangs forever, so that case returns at once instead.
            if (_disposed || !_queue.Writer.TryWrite(new Pending(null!, default, 0, marker)))
            {
                return Task.CompletedTask;
            }
        }

        return marker.Task;
    }

    /// <summary>Reads a page of the log for the screen, by keyset and filter.</summary>
    public Task<IReadOnlyList<ApplicationLogEntry>> QueryAsync(ApplicationLogQuery query, CancellationToken cancellationToken = default)
        => _store.QueryAsync(query, cancellationToken);

    /// <summary>
    /// Every matching entry, in order — what Export writes, which takes the whole selection a support call
    /// needs rather than the screen's page.
    /// </summary>
    public IAsyncEnumerable<ApplicationLogEntry> StreamAsync(ApplicationLogQuery query, CancellationToken cancellationToken = default)
        => _store.StreamAsync(query, cancellationToken);

    /// <summary>The distinct sources recorded, for the Source filter — small enough to query directly.</summary>
    public Task<IReadOnlyList<string>> ListSourcesAsync(CancellationToken cancellationToken = default)
        => _store.ListSourcesAsync(cancellationToken);

    /// <summary>The tallies behind the header band, for <paramref name="window"/> and the stored or in-session acknowledgement.</summary>
    public Task<ApplicationLogSummary> SummarizeAsync(ApplicationLogQuery window, CancellationToken cancellationToken = default)
        => _store.SummarizeAsync(window, _time.GetUtcNow().AddMinutes(-1), AcknowledgedUntil, cancellationToken);

    /// <summary>Reads the remembered retention and acknowledgement. Safe to call before anything is recorded.</summary>
    public async Task LoadSettingsAsync(CancellationToken cancellationToken = default)
    {
        if (_settings is null)
        {
            return;
        }

        try
        {
            var retention = await _settings.LoadAsync(RetentionKey, cancellationToken).ConfigureAwait(false);
            var acknowledged = await _settings.LoadAsync(AcknowledgedKey, cancellationToken).ConfigureAwait(false);

            lock (_sync)
            {
                // Only an amount Allalin offers: a retention of zero would leave the log empty rather than
                // written but not shown, and nothing about that would say it happened.
                if (retention.TryGetValue(RetentionKey, out var days) &&
                    int.TryParse(days.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) &&
                    IsRetentionChoice(value))
                {
                    _retentionDays = value;
                }

                // Ticks, stored and read back as an integer so no precision is lost.
                if (acknowledged.TryGetValue(AcknowledgedKey, out var text) &&
                    long.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks) &&
                    ticks > 0 && ticks <= DateTimeOffset.MaxValue.UtcTicks)
                {
                    _acknowledgedUntil = new DateTimeOffset(ticks, TimeSpan.Zero);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // The log works without its preferences; the worst that happens is the default retention for
            // this run, and the next successful save corrects it.
            _logger.LogWarning(exception, "The stored Application Logs settings could not be read, so {Days} days is kept", DefaultRetentionDays);
        }
    }

    /// <summary>Remembers a new retention and prunes to it at once — lowering it says what it means now, not next month.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="days"/> is not one of <see cref="RetentionChoices"/>, because a retention of zero
    /// would leave a log that looks empty while it is still collecting.
    /// </exception>
    public async Task<bool> SetRetentionAsync(int days, CancellationToken cancellationToken = default)
    {
        if (!IsRetentionChoice(days))
        {
            throw new ArgumentOutOfRangeException(nameof(days), days, "That is not a retention Allalin offers.");
        }

        lock (_sync)
        {
            // Set before it is saved, so the prune below uses the new value even when saving
            // fails.
            _retentionDays = days;
        }

        var remembered = await RememberAsync(RetentionKey, days.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);

        // Even if the remembering failed this session keeps the chosen retention: the alternative —
        // refusing because a file could not be written — is worse than a preference lost on restart.
        await PruneAsync(cancellationToken).ConfigureAwait(false);
        return remembered;
    }

    /// <summary>
    /// Clears the screen's attention request for errors that happened up to now. The errors stay in the log;
    /// remembered, so the banner does not come back on the same machine after a restart.
    /// </summary>
    public async Task<bool> AcknowledgeErrorsAsync(CancellationToken cancellationToken = default)
    {
        var now = _time.GetUtcNow();

        lock (_sync)
        {
            // Never earlier than the newest entry, so the acknowledgement covers everything already recorded
            // even when the clock has fallen behind the timestamps handed out.
            if (_lastTicks > now.UtcTicks)
            {
                // Example: with the last entry at T + 5 and the clock at T, the acknowledgement is
                // stored as T + 5.
                now = new DateTimeOffset(_lastTicks, TimeSpan.Zero);
            }

            _acknowledgedUntil = now;
        }

        return await RememberAsync(AcknowledgedKey, now.UtcTicks.ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Removes entries past the retention and thins the table to the cap. Returns how many went.</summary>
    public async Task<int> PruneAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Example: with 30 days on day D, entries before D − 30 go, then the table is cut to
            // 100,000 rows.
            var culled = await _store.PruneAsync(_time.GetUtcNow().AddDays(-RetentionDays), MaximumEntries, cancellationToken).ConfigureAwait(false);
            if (culled > 0)
            {
                _logger.LogInformation("Pruned {Count} Application Logs entries past their retention", culled);
                RaisePruned();
            }

            return culled;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Retention is housekeeping: an entry that could not be pruned this time is pruned the next.
            _logger.LogWarning(exception, "Old Application Logs entries could not be pruned");
            return 0;
        }
    }

    /// <summary>Removes the whole log. There is no undo.</summary>
    public async Task<int> ClearAsync(CancellationToken cancellationToken = default)
    {
        var removed = await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
        // Raised even when nothing was removed, so a listener re-reads after every clear.
        RaisePruned();
        return removed;
    }

    public void Dispose()
    {
        if (!BeginDisposing())
        {
            return;
        }

        // Synchronous teardown: stop taking new events, let what is in flight finish, but never hang
        // shutdown on a stuck disk.
        try
        {
            _pump.Wait(DisposeWait);
        }
        catch (Exception)
        {
            // Rather an entry lost than a shutdown that hangs on a disk.
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!BeginDisposing())
        {
            return;
        }

        try
        {
            await _pump.WaitAsync(DisposeWait).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Rather an entry lost than a shutdown that hangs on a disk.
        }
    }

    private static readonly object Seen = new();

    /// <summary>
    /// Everything an entry is about except when it happened — two records with equal keys are the same
    /// thing repeating, and the second is <em>discarded</em> when they land within
    /// <see cref="DuplicateWindow"/> of each other rather than written.
    /// </summary>
    internal static string DuplicateKey(ApplicationLogEvent logEvent)
        => string.Join('\u001f',
            (int)logEvent.Severity,
            (int)logEvent.Category,
            logEvent.Source,
            logEvent.EventCode,
            logEvent.Message,
            logEvent.Target ?? string.Empty,
            logEvent.Details ?? string.Empty,
            logEvent.ConnectionId?.ToString("N") ?? string.Empty);

    private bool BeginDisposing()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return false;
            }

            _disposed = true;
            // Completing the writer lets the pump empty what is already queued and then leave its
            // loop.
            _queue.Writer.TryComplete();
            return true;
        }
    }

    private void ForgetOldRepeats(long nowTicks)
    {
        foreach (var key in _recent.Where(pair => nowTicks - pair.Value >= DuplicateWindow.Ticks).Select(pair => pair.Key).ToList())
        {
            _recent.Remove(key);
        }
    }

    private async Task<bool> RememberAsync(string key, string value, CancellationToken cancellationToken)
    {
        if (_settings is null)
        {
            return true;
        }

        try
        {
            await _settings.SetAsync(key, value, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "An Application Logs setting could not be remembered");
            return false;
        }
    }

    private async Task PumpAsync()
    {
        var reader = _queue.Reader;
        var batch = new List<Pending>(BatchSize);
        var flushes = new List<TaskCompletionSource>();

        // Ends only when the channel is completed and empty.
        while (await reader.WaitToReadAsync().ConfigureAwait(false))
        {
            batch.Clear();
            flushes.Clear();

            // At most BatchSize events per write; a marker does not fill a batch slot.
            while (batch.Count < BatchSize && reader.TryRead(out var pending))
            {
                if (pending.Flushed is { } marker)
                {
                    // Everything read before it has been taken, so it is written before the marker
                    // completes — which is exactly what a shutdown flush needs to mean.
                    flushes.Add(marker);
                    continue;
                }

                batch.Add(pending);
            }

            if (batch.Count > 0)
            {
                await WriteAsync(batch).ConfigureAwait(false);
            }

            // Reported after the batch and its _pending decrement, so the report's own record is
            // more likely to find room.
            ReportDrops();

            foreach (var marker in flushes)
            {
                // Completed only after this batch's write and any prune it started have finished.
                marker.TrySetResult();
            }
        }
    }

    private async Task WriteAsync(List<Pending> batch)
    {
        var entries = new List<ApplicationLogEntry>(batch.Count);

        foreach (var pending in batch)
        {
            try
            {
                entries.Add(await EntryOfAsync(pending).ConfigureAwait(false));
            }
            catch (Exception exception)
            {
                // One malformed event is dropped rather than allowed to take the rest of the batch with it.
                _logger.LogDebug("A {Category} log entry could not be built: {ExceptionType}", pending.Event.Category, exception.GetType().Name);
            }
        }

        // Only what reached the table is announced: a row that could not be written is not news, and a
        // listening screen re-reading the table would otherwise show a banner for an error that is not
        // there.
        var saved = false;

        try
        {
            // Built entries are written as one call; events that failed to build are already left
            // out.
            await _store.AppendAsync(entries).ConfigureAwait(false);
            saved = true;
        }
        catch (Exception exception)
        {
            // A full disk or a locked file must not stop the app from working: the entries are given up
            // and only noted in the diagnostic log.
            _logger.LogWarning("{Count} Application Logs entries could not be written: {ExceptionType}", entries.Count, exception.GetType().Name);
        }
        finally
        {
            lock (_sync)
            {
                // Lowered by the size of the batch taken, not by the entries saved, since every
                // taken event has left the queue.
                _pending -= batch.Count;
            }
        }

        if (!saved || entries.Count == 0)
        {
            return;
        }

        bool prune;

        lock (_sync)
        {
            _writesSincePrune += entries.Count;
            prune = _writesSincePrune >= PruneEvery;
            if (prune)
            {
                // Example: batches of 250 and 250 prune on the second; a batch of 600 prunes and
                // resets to zero, not 100.
                _writesSincePrune = 0;
            }
        }

        try
        {
            EntriesRecorded?.Invoke(this, new ApplicationLogEntriesEventArgs(entries));
        }
        catch (Exception exception)
        {
            // A subscriber's failure is its own; shedding entries to log it would be the wrong trade.
            _logger.LogDebug("A listener to Application Logs failed: {ExceptionType}", exception.GetType().Name);
        }

        if (prune)
        {
            // Called from the pump without a token; PruneAsync itself returns 0 on a store
            // failure, so the pump keeps going.
            await PruneAsync().ConfigureAwait(false);
        }
    }

    private async Task<ApplicationLogEntry> EntryOfAsync(Pending pending)
    {
        var logEvent = pending.Event;
        var failure = logEvent.Exception;

        // An explicit label wins: the session may have been ended and disposed by the time its failures
        // are recorded, and a lookup would then find nothing.
        var label = logEvent.ConnectionLabel;
        // Guid.Empty is treated as no connection and never looked up.
        if (label is null && logEvent.ConnectionId is { } connectionId && connectionId != Guid.Empty)
        {
            label = await LabelForAsync(connectionId).ConfigureAwait(false);
        }

        return ApplicationLogEntry.Create(
            occurredAt: pending.OccurredAt,
            severity: logEvent.Severity,
            category: logEvent.Category,
            source: logEvent.Source,
            eventCode: logEvent.EventCode,
            message: logEvent.Message,
            target: logEvent.Target,
            details: logEvent.Details ?? failure?.Message,
            connectionId: logEvent.ConnectionId,
            connectionLabel: label,
            exceptionType: failure?.GetType().FullName,
            stackTrace: failure?.ToString(),
            processId: Environment.ProcessId,
            threadId: pending.ThreadId,
            knownSecrets: logEvent.Secrets);
    }

    /// <summary>
    /// Reads a connection's display name, cached briefly. A busy connection is recorded against per entry,
    /// and an answer every minute is right for a purpose that only needs a label.
    /// </summary>
    private async Task<string?> LabelForAsync(Guid connectionId)
    {
        if (_labelFor is null)
        {
            return null;
        }

        var now = _time.GetUtcNow().UtcTicks;
        // A null label is cached too, so a connection with no name is not looked up again for a
        // minute.
        if (_labels.TryGetValue(connectionId, out var cached) && now - cached.At < LabelCacheLifetime.Ticks)
        {
            return cached.Label;
        }

        string? label = null;
        try
        {
            // CancellationToken.None is deliberate — a missing label must never lose an error entry, so the
            // read is not tied to a caller that may cancel.
            label = await _labelFor(connectionId, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogDebug("The label of connection {ConnectionId} could not be read: {ExceptionType}", connectionId, exception.GetType().Name);
        }

        // Bounded by a reset rather than by tracking sessions' lives — the cache holds a string per
        // connection and nothing else, so emptying it costs one read apiece.
        if (_labels.Count > 1024)
        {
            _labels.Clear();
        }

        _labels[connectionId] = (label, now);
        return label;
    }

    private void ReportDrops()
    {
        int dropped;

        lock (_sync)
        {
            // Only once there is room: a report recorded while the queue is still full is one more event
            // the full queue cannot take, and the count it carries is then lost with it.
            if (_droppedSinceReport == 0 || _pending > QueueCapacity / 2)
            {
                return;
            }

            dropped = _droppedSinceReport;
            _droppedSinceReport = 0;
        }

        // Goes through Record like any event, so it can itself be folded as a duplicate when the
        // same count repeats within the window.
        Record(
            ApplicationLogSeverity.Warning,
            ApplicationLogCategory.System,
            "Application Logs",
            "logs.dropped",
            $"{dropped.ToString("N0", CultureInfo.InvariantCulture)} log entries were not kept because events arrived faster than they could be written.");
    }

    private void RaisePruned()
    {
        try
        {
            Pruned?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            _logger.LogDebug("A listener to Application Logs pruning failed: {ExceptionType}", exception.GetType().Name);
        }
    }
}

/// <summary>What the log tells its listeners when a batch has been written: which entries are new.</summary>
public sealed class ApplicationLogEntriesEventArgs(IReadOnlyList<ApplicationLogEntry> entries) : EventArgs
{
    /// <summary>The written entries, in order.</summary>
    public IReadOnlyList<ApplicationLogEntry> Entries { get; } = entries ?? throw new ArgumentNullException(nameof(entries));
}
