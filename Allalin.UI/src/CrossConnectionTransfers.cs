using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Copies a file that lives on one connection to a folder that lives on another, by way of this
/// computer.
/// </summary>
/// <remarks>
/// <para>
/// The copy runs in two steps on the queue. First the contents are downloaded to a folder under
/// <see cref="StagingRoot"/>. When that lands, they are handed back to the queue to upload. The
/// staged copy is removed when the upload lands, and also when either step fails.
/// </para>
/// <para>
/// The link between the two steps is kept on the download's queue row
/// (<see cref="TransferQueueItem.FollowUp"/>). That is what lets a copy interrupted by a shutdown be
/// finished by the next launch (<see cref="ResumeInterruptedCopiesAsync(CancellationToken)"/>).
/// Before an upload is queued, the queue is asked whether the same upload is already waiting or has
/// already landed, so the same upload is not run twice.
/// </para>
/// <para>
/// When an upload lands, the cached listing of its destination folder is dropped.
/// </para>
/// </remarks>
public sealed partial class CrossConnectionTransfers : IDisposable
{
    /// <summary>
    /// The default for <see cref="MinimumStagingAge"/>.
    /// </summary>
    public static readonly TimeSpan DefaultMinimumStagingAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long the staged copy of a failed copy across connections is kept by default, so someone
    /// can still check what it holds.
    /// </summary>
    public static readonly TimeSpan DefaultFailedStagingRetention = TimeSpan.FromDays(7);

    private readonly TransferQueueController _transfers;
    private readonly CachedListingService? _listings;
    private readonly Allalin.Data.TransferQueueRepository? _queue;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<CrossConnectionTransfers> _logger;

    private readonly object _sync = new();
    private readonly Dictionary<LegKey, CrossConnectionCopy> _downloads = [];
    private readonly Dictionary<LegKey, CrossConnectionCopy> _uploads = [];

    // Uploads are queued one at a time, so that checking whether one is already queued and then
    // queueing it cannot interleave with another doing the same.
    private Task _work = Task.CompletedTask;
    private bool _disposed;

    /// <summary>
    /// Creates a service that stages copies under <paramref name="stagingRoot"/> and reads where they
    /// belong from <paramref name="queue"/>.
    /// </summary>
    /// <param name="transfers">The queue both legs of a copy are given to.</param>
    /// <param name="stagingRoot">
    /// Where the contents of a copy are kept while the copy is in flight. Allalin's own, never the
    /// person's files.
    /// </param>
    /// <param name="logger">Logger.</param>
    /// <param name="listings">
    /// When given, drops the cached listing of the copy's destination once its upload lands.
    /// </param>
    /// <param name="queue">
    /// Read to find where a landed download's upload goes, and by recovery to find staged downloads
    /// and resume the uploads that owe them.
    /// </param>
    /// <param name="timeProvider">Clock for settling and dismissing queue rows.</param>
    public CrossConnectionTransfers(
        TransferQueueController transfers,
        string stagingRoot,
        ILogger<CrossConnectionTransfers> logger,
        CachedListingService? listings = null,
        Allalin.Data.TransferQueueRepository? queue = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
        ArgumentNullException.ThrowIfNull(logger);

        _transfers = transfers;
        _logger = logger;
        _listings = listings;
        _queue = queue;
        _timeProvider = timeProvider ?? TimeProvider.System;

        // The root is stored as a full path so that every prefix test in IsInside compares like
        // with like.
        StagingRoot = Path.GetFullPath(stagingRoot);

        // The handler stays subscribed until Dispose. The queue controller is shared and outlives
        // this service.
        _transfers.TransferChanged += OnTransferChanged;
    }

    /// <summary>How old a staged copy must be before it is considered for removal.</summary>
    public TimeSpan MinimumStagingAge { get; init; } = DefaultMinimumStagingAge;

    /// <summary>How long the staged copy of a failed copy is kept.</summary>
    public TimeSpan FailedStagingRetention { get; init; } = DefaultFailedStagingRetention;

    /// <summary>The folder copies across Connections stage their contents in.</summary>
    public string StagingRoot { get; }

    /// <summary>
    /// How many legs of copies across connections this process is still tracking, downloads and
    /// uploads together.
    /// </summary>
    public int PendingCount
    {
        get
        {
            lock (_sync)
            {
                return _downloads.Count + _uploads.Count;
            }
        }
    }

    /// <summary>The chain of follow-up work queued so far.</summary>
    internal Task ChainsInFlight
    {
        get
        {
            lock (_sync)
            {
                return _work;
            }
        }
    }

    /// <summary>
    /// This follows the same case rule as IsInside, so a staged source path matches with or without
    /// its case differing, except on Linux.
    /// </summary>
    private static StringComparer PathComparer =>
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// A fresh folder under <see cref="StagingRoot"/> for one copy.
    /// A random leaf name rather than the source file's, so two copies running at once that both hold
    /// a <c>report.txt</c> cannot be handed the same path.
    /// </summary>
    public string NewStagingFolder()
    {
        // "n" formats the Guid as 32 hex digits with no hyphens, which makes a single safe folder
        // name.
        return Path.Combine(StagingRoot, Guid.CreateVersion7().ToString("n"));
    }

    /// <summary>Whether <paramref name="path"/> is inside <see cref="StagingRoot"/>.</summary>
    public bool IsStagingPath(string path)
    {
        // A blank path is rejected here, before Path.GetFullPath, which would throw on it.
        return !string.IsNullOrWhiteSpace(path) && IsUnderStagingRoot(path);
    }

    /// <summary>
    /// Whether a transfer is one leg of a copy across connections: an upload from the staging
    /// folder or a download into it.
    /// </summary>
    public bool IsStagedLeg(TransferStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        var stagedPath = status.Operation switch
        {
            TransferOperation.Upload => status.SourcePath,
            TransferOperation.Download => status.DestPath,
            _ => null
        };

        // Only uploads and downloads have a staged end. Any other operation is never a staged leg.
        return stagedPath is not null && IsUnderStagingRoot(stagedPath);
    }

    /// <summary>
    /// Downloads a file to this computer and queues the upload to <see cref="CrossConnectionCopy"/>
    /// once it lands.
    /// </summary>
    /// <param name="copy">The two connections and the two paths. See <see cref="CrossConnectionCopy"/>.</param>
    /// <param name="cancellationToken">Cancels queueing the download.</param>
    /// <returns>The status of the download leg.</returns>
    /// <exception cref="ArgumentException"><paramref name="copy"/> does not stage under <see cref="StagingRoot"/>.</exception>
    public async Task<TransferStatus> EnqueueAsync(CrossConnectionCopy copy, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(copy);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!IsUnderStagingRoot(copy.StagingPath))
        {
            throw new ArgumentException("A staged copy is kept under the staging folder.", nameof(copy));
        }

        // This key must match the one OnTransferChanged builds from the download's status: source
        // connection, source path, and staging path as destination.
        var key = new LegKey(copy.SourceConnectionId, copy.SourcePath, copy.StagingPath);

        lock (_sync)
        {
            _downloads[key] = copy;
        }

        try
        {
            // The random staging folder from NewStagingFolder does not exist yet, so it is created
            // before the download writes into it.
            Directory.CreateDirectory(Path.GetDirectoryName(copy.StagingPath)!);

            // The download row carries where the upload goes, so the copy can be finished from the
            // queue alone.
            return await _transfers.EnqueueCopyDownloadAsync(
                copy.SourceConnectionId,
                copy.SourcePath,
                copy.StagingPath,
                CopyFollowUp.Create(copy.DestinationConnectionId, copy.DestinationPath),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            lock (_sync)
            {
                _downloads.Remove(key);
            }

            Discard(copy.StagingPath);

            throw;
        }
    }

    /// <summary>
    /// Stops the copies that were going to a removed connection and removes their staged copies.
    /// </summary>
    /// <remarks>
    /// A download still running is cancelled; its completion then removes its staged copy. Otherwise
    /// the copy is forgotten and its staged copy removed here.
    /// </remarks>
    /// <returns>How many copies were abandoned.</returns>
    public int AbandonCopiesInto(IReadOnlyCollection<Guid> removedConnectionIds)
    {
        ArgumentNullException.ThrowIfNull(removedConnectionIds);

        List<KeyValuePair<LegKey, CrossConnectionCopy>> affected;
        lock (_sync)
        {
            affected = [.. _downloads.Where(chain => removedConnectionIds.Contains(chain.Value.DestinationConnectionId))];
        }

        if (affected.Count == 0)
        {
            return 0;
        }

        var statuses = _transfers.GetStatuses();
        var abandoned = 0;
        foreach (var (key, copy) in affected)
        {
            var download = statuses.FirstOrDefault(status =>
                status.Operation == TransferOperation.Download &&
                new LegKey(status.ConnectionId, status.SourcePath, status.DestPath) == key);

            // A download that accepts the cancel raises its own completion event, and
            // OnTransferChanged removes its staged copy there. It is counted, but it stays in
            // _downloads until that event arrives.
            if (download is not null && !download.IsFinished && _transfers.Cancel(download.TransferId))
            {
                abandoned++;
                continue;
            }

            lock (_sync)
            {
                // The completion event may already have removed this leg between the snapshot and
                // now. In that case the event owns the cleanup and this copy is not counted.
                if (!_downloads.Remove(key))
                {
                    continue;
                }
            }

            // A finished download row would otherwise stay on the queue for a copy that no longer
            // has a destination.
            if (download is not null && download.IsFinished)
            {
                _transfers.Forget(download.TransferId);
            }

            // The partial file is discarded as well, since a download cut short may leave its
            // bytes under this name beside the staged path.
            Discard(copy.StagingPath + ".allalin-partial");
            Discard(copy.StagingPath);
            abandoned++;
        }

        _logger.LogInformation(
            "{Count} copies across connections were abandoned because the connection they were going to was removed",
            abandoned);

        return abandoned;
    }

    /// <summary>
    /// Settles every waiting download of a copy across connections that can no longer be finished,
    /// because no upload was recorded for it or the connection it was going to has been removed, and
    /// removes its staged copy.
    /// </summary>
    /// <returns>How many downloads were settled this way.</returns>
    public async Task<int> SettleUnfinishableCopiesAsync(CancellationToken cancellationToken = default)
    {
        if (_queue is null)
        {
            return 0;
        }

        var legs = await _queue.ListStagedCopyLegsAsync(StagingRoot, cancellationToken).ConfigureAwait(false);
        var downloads = legs.Where(IsStagedDownload).ToList();
        var followUps = FollowUpsByKey(downloads);
        var waiting = downloads.Where(IsUnsettled).ToList();
        if (waiting.Count == 0)
        {
            return 0;
        }

        var destinations = waiting
            .Select(row => followUps.GetValueOrDefault(KeyOf(row))?.DestinationConnectionId)
            .OfType<Guid>()
            .ToList();
        var missing = await _queue.FindMissingConnectionsAsync(destinations, cancellationToken).ConfigureAwait(false);
        var unfinishable = waiting
            .Where(row => followUps.GetValueOrDefault(KeyOf(row)) is not { } followUp ||
                missing.Contains(followUp.DestinationConnectionId))
            .ToList();
        if (unfinishable.Count == 0)
        {
            return 0;
        }

        var settled = await _queue.SettleTransfersAsync(
            [.. unfinishable.Select(row => row.Id)],
            _timeProvider,
            cancellationToken).ConfigureAwait(false);

        // Only rows the queue actually settled have their staged copies removed. A row it did not
        // settle, for example one another process changed meanwhile, keeps its file.
        var settledIds = settled.Cancelled.Concat(settled.RetriesAbandoned).ToHashSet();
        foreach (var download in unfinishable.Where(row => settledIds.Contains(row.Id)))
        {
            Discard(download.DestPath + ".allalin-partial");
            Discard(download.DestPath);
        }

        if (settledIds.Count > 0)
        {
            _logger.LogInformation(
                "Settled {Count} downloads of copies across connections that can no longer be finished, because the upload they owed was never recorded or the connection it was going to has been removed",
                settledIds.Count);
        }

        return settledIds.Count;
    }

    /// <summary>
    /// The completed downloads of copies across connections whose upload was never queued but whose
    /// staged copy is still on this computer.
    /// </summary>
    public async Task<IReadOnlyList<Allalin.Core.TransferQueueItem>> FindInterruptedCopiesAsync(CancellationToken cancellationToken = default)
    {
        if (_queue is null)
        {
            return Array.Empty<Allalin.Core.TransferQueueItem>();
        }

        var legs = await _queue.ListStagedCopyLegsAsync(StagingRoot, cancellationToken).ConfigureAwait(false);
        var uploads = legs.Where(IsStagedUpload).ToList();
        var followUps = FollowUpsByKey(legs.Where(IsStagedDownload));

        var interrupted = new List<Allalin.Core.TransferQueueItem>();
        foreach (var download in legs.Where(IsResumableCopyDownload))
        {
            // A completed staged download with no recorded follow-up is not reported here.
            // SettleUnfinishableCopiesAsync deals with those.
            if (!followUps.TryGetValue(KeyOf(download), out var followUp))
            {
                continue;
            }

            var copy = new CrossConnectionCopy(
                download.ConnectionId,
                download.SourcePath,
                followUp.DestinationConnectionId,
                followUp.DestinationPath,
                download.DestPath);

            if (!uploads.Any(upload => IsUploadOf(upload, copy)) && File.Exists(copy.StagingPath))
            {
                interrupted.Add(download);
            }
        }

        return interrupted;
    }

    /// <summary>
    /// Dismisses the named downloads of interrupted copies across connections instead of finishing
    /// them, and removes their staged copies.
    /// </summary>
    /// <returns>How many rows the queue dismissed.</returns>
    public async Task<int> AbandonInterruptedCopiesAsync(IReadOnlyCollection<Guid> downloadIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(downloadIds);
        if (_queue is null || downloadIds.Count == 0)
        {
            return 0;
        }

        var wanted = downloadIds.ToHashSet();
        var legs = await _queue.ListStagedCopyLegsAsync(StagingRoot, cancellationToken).ConfigureAwait(false);
        // Only completed, not dismissed staged downloads can be abandoned through this method.
        // Other ids in the list are ignored.
        var downloads = legs
            .Where(row => wanted.Contains(row.Id) && IsResumableCopyDownload(row))
            .ToList();
        if (downloads.Count == 0)
        {
            return 0;
        }

        var dismissed = await _queue.DismissAsync(
            [.. downloads.Select(row => row.Id)],
            _timeProvider,
            cancellationToken).ConfigureAwait(false);

        foreach (var download in downloads)
        {
            Discard(download.DestPath + ".allalin-partial");
            Discard(download.DestPath);
        }

        // The count logged is the rows asked for, while the value returned is what the queue
        // reports it dismissed. The two may differ.
        _logger.LogInformation(
            "{Count} copies across connections interrupted by the last shutdown were cancelled; their staged copies were removed",
            downloads.Count);

        return dismissed;
    }

    /// <summary>
    /// Whether a row is a completed, not dismissed download of a copy across connections, whose
    /// upload may still be owed.
    /// </summary>
    private bool IsResumableCopyDownload(Allalin.Core.TransferQueueItem row)
    {
        return IsStagedDownload(row) && row.State == TransferState.Completed && !row.IsDismissed;
    }

    /// <summary>
    /// Queues the upload of every copy across connections whose download landed but whose upload was
    /// not queued before Allalin last closed, then removes staged copies no longer needed.
    /// </summary>
    public Task<CrossConnectionRecovery> ResumeInterruptedCopiesAsync(CancellationToken cancellationToken = default)
    {
        return ResumeInterruptedCopiesAsync(only: null, cancellationToken);
    }

    /// <summary>
    /// Resumes interrupted copies, restricted to the download rows named by <paramref name="only"/>
    /// when set. See <see cref="ResumeInterruptedCopiesAsync(CancellationToken)"/>.
    /// </summary>
    public async Task<CrossConnectionRecovery> ResumeInterruptedCopiesAsync(
        IReadOnlyCollection<Guid>? only,
        CancellationToken cancellationToken = default)
    {
        if (_queue is null)
        {
            return CrossConnectionRecovery.None;
        }

        var legs = await _queue.ListStagedCopyLegsAsync(StagingRoot, cancellationToken).ConfigureAwait(false);
        var uploads = legs.Where(IsStagedUpload).ToList();
        var followUps = FollowUpsByKey(legs.Where(IsStagedDownload));

        var queuedUploads = 0;
        foreach (var download in legs.Where(row =>
                     IsResumableCopyDownload(row) && (only is null || only.Contains(row.Id))))
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!followUps.TryGetValue(KeyOf(download), out var followUp))
            {
                continue;
            }

            var copy = new CrossConnectionCopy(
                download.ConnectionId,
                download.SourcePath,
                followUp.DestinationConnectionId,
                followUp.DestinationPath,
                download.DestPath);

            // An upload already on the queue for this copy is not queued again.
            if (uploads.Any(upload => IsUploadOf(upload, copy)))
            {
                continue;
            }

            // Without the staged file there is nothing to upload. The row is left as it is, and a
            // warning is logged.
            if (!File.Exists(copy.StagingPath))
            {
                _logger.LogWarning(
                    "The copy of {SourcePath} of connection {SourceConnectionId} reached this computer before Allalin stopped, but its staged copy is gone, so its upload cannot be queued",
                    copy.SourcePath,
                    copy.SourceConnectionId);
                continue;
            }

            // Serialised with the completion-event follow-ups, because checking whether an upload is
            // already queued and then queueing it cannot be interleaved with another doing the same.
            Task chain;
            lock (_sync)
            {
                if (_disposed)
                {
                    // Disposal stops queueing further uploads, but the staging cleanup below still
                    // runs.
                    break;
                }

                chain = _work = QueueUploadAfterAsync(_work, copy);
            }

            // Each chain is awaited before the next download is looked at, so every upload check
            // sees the uploads queued just before it.
            await chain.ConfigureAwait(false);

            // A copy is counted as resumed only if its upload is still registered after its chain
            // ran. Copies found already landed, or whose queueing failed, are not counted.
            if (IsUploadPending(copy))
            {
                queuedUploads++;
            }
        }

        var removed = await CleanUpStagingAsync(cancellationToken).ConfigureAwait(false);
        if (queuedUploads > 0 || removed > 0)
        {
            _logger.LogInformation(
                "Copies across connections: {QueuedCount} uploads interrupted by the last shutdown queued, {RemovedCount} abandoned staged files removed",
                queuedUploads,
                removed);
        }

        return new CrossConnectionRecovery(queuedUploads, removed);
    }

    /// <summary>Stops listening for transfer changes. The queue itself is shared and keeps running.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before unsubscribing, so an event already in flight sees it and returns.
        _disposed = true;
        _transfers.TransferChanged -= OnTransferChanged;
    }

    /// <summary>
    /// Ends a copy's staged leg as it finishes: a landed download queues its upload, and anything else
    /// that completed or failed removes its staged copy. A leg is recognised by its end in the staging
    /// folder.
    /// </summary>
    private void OnTransferChanged(object? sender, TransferEventArgs announced)
    {
        var status = announced.Status;
        // Once disposed, finishing legs are ignored. A staged copy left behind this way is picked
        // up by recovery or cleanup at the next launch.
        if (!status.IsFinished || _disposed)
        {
            return;
        }

        var succeeded = status.RuntimeState == TransferRuntimeState.Completed;
        var failed = status.RuntimeState == TransferRuntimeState.Failed;
        // Only Completed and Error end a staged leg here. Any other finished state leaves the
        // staged copy and the tracking entries as they are.
        if (!succeeded && !failed)
        {
            return;
        }

        // The whole of this is decided under the lock, so the follow-up is chained in the order the
        // legs finished.
        if (status.Operation == TransferOperation.Download && IsUnderStagingRoot(status.DestPath))
        {
            var key = new LegKey(status.ConnectionId, status.SourcePath, status.DestPath);
            lock (_sync)
            {
                // The copy is null when this process did not start the download, for example a
                // download resumed from an earlier launch. QueueUploadAfterAsync then reads the
                // copy from the queue row.
                _downloads.Remove(key, out var copy);
                var previous = _work;
                // Each follow-up awaits the previous one before it runs, so uploads are checked
                // and queued one at a time, in the order their downloads finished.
                _work = succeeded
                    ? QueueUploadAfterAsync(previous, copy, key)
                    : SettleAfterAsync(previous, status.DestPath, landedAt: null);
            }
        }
        else if (status.Operation == TransferOperation.Upload && IsUnderStagingRoot(status.SourcePath))
        {
            var key = new LegKey(status.ConnectionId, status.SourcePath, status.DestPath);
            lock (_sync)
            {
                _uploads.Remove(key);
                _work = SettleAfterAsync(
                    _work,
                    status.SourcePath,
                    succeeded ? (status.ConnectionId, status.DestPath) : null);
            }
        }
    }

    private async Task QueueUploadAfterAsync(Task previous, CrossConnectionCopy? copy, LegKey download)
    {
        await previous.ConfigureAwait(false);

        // A download this process did not start has its copy description read from its queue row.
        copy ??= await FindCopyAsync(download).ConfigureAwait(false);
        if (copy is null)
        {
            return;
        }

        await QueueUploadAsync(copy).ConfigureAwait(false);
    }

    private async Task QueueUploadAfterAsync(Task previous, CrossConnectionCopy copy)
    {
        await previous.ConfigureAwait(false);
        await QueueUploadAsync(copy).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds a landed download's copy description on its queue row, or <c>null</c> when it cannot be
    /// read or no row records an upload - in the latter case the staged copy is removed.
    /// </summary>
    private async Task<CrossConnectionCopy?> FindCopyAsync(LegKey download)
    {
        if (_queue is null)
        {
            return null;
        }

        Allalin.Core.CopyFollowUp? followUp;
        try
        {
            followUp = await _queue.FindCopyFollowUpAsync(download.ConnectionId, download.SourcePath, download.DestPath).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The staged copy stays and the upload waits for the next launch.
            _logger.LogWarning(ex, "Where the copy of {SourcePath} of connection {SourceConnectionId} was going could not be read, so its upload waits for the next launch", download.SourcePath, download.ConnectionId);
            return null;
        }

        if (followUp is null)
        {
            // A landed staged download whose row records no destination can never be uploaded, so
            // its file is removed now.
            _logger.LogInformation("A staged copy of {SourcePath} of connection {SourceConnectionId} records no upload to follow it, so it is removed", download.SourcePath, download.ConnectionId);
            Discard(download.DestPath);
            return null;
        }

        return new CrossConnectionCopy(
            download.ConnectionId,
            download.SourcePath,
            followUp.DestinationConnectionId,
            followUp.DestinationPath,
            download.DestPath);
    }

    private async Task QueueUploadAsync(CrossConnectionCopy copy)
    {
        // The upload leg is keyed by destination connection, staged file as source, and
        // destination path. It is the same key IsUploadPending and the completion event use.
        var key = new LegKey(copy.DestinationConnectionId, copy.StagingPath, copy.DestinationPath);
        lock (_sync)
        {
            // A second request for an upload already registered in this process is dropped.
            // Without this, a completion event and recovery could both queue the same upload.
            if (_disposed || _uploads.ContainsKey(key))
            {
                return;
            }

            _uploads[key] = copy;
        }

        UploadAlready existing;
        try
        {
            existing = await FindUploadAlreadyQueuedAsync(copy).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A queue that cannot be read is not treated as "nothing queued"; the upload waits for
            // the next launch rather than risk running twice.
            lock (_sync)
            {
                _uploads.Remove(key);
            }

            _logger.LogWarning(ex, "Whether the upload of a staged copy to {DestinationPath} of connection {DestinationConnectionId} is already queued could not be read, so it waits for the next launch rather than risk two", copy.DestinationPath, copy.DestinationConnectionId);
            return;
        }

        // Waiting keeps the key in _uploads, so IsUploadPending still reports this copy as
        // pending.
        if (existing != UploadAlready.None)
        {
            // A file that already reached the destination will not be uploaded, so its staged copy
            // would never otherwise be removed. One still waiting is uploaded by its own row, which
            // removes it when that upload finishes.
            if (existing == UploadAlready.Landed)
            {
                lock (_sync)
                {
                    _uploads.Remove(key);
                }

                Discard(copy.StagingPath);
            }

            _logger.LogDebug(
                "The upload of the staged copy to {DestinationPath} of connection {DestinationConnectionId} is already on the queue, so it is not queued again",
                copy.DestinationPath,
                copy.DestinationConnectionId);
            return;
        }

        try
        {
            await _transfers
                .EnqueueAsync(copy.DestinationConnectionId, TransferOperation.Upload, copy.StagingPath, copy.DestinationPath)
                .ConfigureAwait(false);

            _logger.LogDebug(
                "The copy of {SourcePath} of connection {SourceConnectionId} reached this computer, so its upload to {DestinationPath} of connection {DestinationConnectionId} was queued",
                copy.SourcePath,
                copy.SourceConnectionId,
                copy.DestinationPath,
                copy.DestinationConnectionId);
        }
        catch (Exception ex)
        {
            lock (_sync)
            {
                _uploads.Remove(key);
            }

            // When the queue is unavailable or the upload is not supported, the upload will not be
            // queued later either, so the staged copy is removed. Anything else keeps it for the
            // next launch.
            var permanent = ex is TransferQueueUnavailableException or NotSupportedException;
            _logger.LogWarning(
                ex,
                "The copy of {SourcePath} of connection {SourceConnectionId} reached this computer but its upload to {DestinationPath} of connection {DestinationConnectionId} could not be queued{Outcome}",
                copy.SourcePath,
                copy.SourceConnectionId,
                copy.DestinationPath,
                copy.DestinationConnectionId,
                permanent ? string.Empty : ", so the staged copy is kept for the next launch");

            if (permanent)
            {
                Discard(copy.StagingPath);
            }
        }
    }

    /// <summary>
    /// Whether the upload of the staged copy is already waiting or has already landed, asked of the
    /// transfers of this process first and then of the queue.
    /// </summary>
    private async Task<UploadAlready> FindUploadAlreadyQueuedAsync(CrossConnectionCopy copy)
    {
        var uploadsThisCopy = _transfers.GetStatuses()
            .Where(status =>
                status.Operation == TransferOperation.Upload &&
                status.ConnectionId == copy.DestinationConnectionId &&
                PathComparer.Equals(status.SourcePath, copy.StagingPath) &&
                status.DestPath == copy.DestinationPath)
            .ToList();

        // Only uploads waiting to be retried and Completed uploads in this process are recognised
        // here. Anything else falls through to the persisted queue rows.
        if (uploadsThisCopy.Any(status => status.IsWaitingToBeRetried))
        {
            return UploadAlready.Waiting;
        }

        if (uploadsThisCopy.Any(status => status.RuntimeState == TransferRuntimeState.Completed))
        {
            return UploadAlready.Landed;
        }

        if (_queue is null)
        {
            return UploadAlready.None;
        }

        var queued = await _queue.ListCopyUploadsAsync(copy.DestinationConnectionId, copy.StagingPath, copy.DestinationPath).ConfigureAwait(false);
        if (queued.Any(IsUnsettled))
        {
            return UploadAlready.Waiting;
        }

        // Resolved counts as landed together with Completed. The staged copy is then removed
        // instead of uploaded again.
        return queued.Any(row => row.State is TransferState.Completed or TransferState.Resolved)
            ? UploadAlready.Landed
            : UploadAlready.None;
    }

    /// <summary>Whether a copy's upload is registered by this process.</summary>
    private bool IsUploadPending(CrossConnectionCopy copy)
    {
        lock (_sync)
        {
            return _uploads.ContainsKey(new LegKey(copy.DestinationConnectionId, copy.StagingPath, copy.DestinationPath));
        }
    }

    private async Task SettleAfterAsync(Task previous, string stagingPath, (Guid ConnectionId, string Path)? landedAt)
    {
        await previous.ConfigureAwait(false);

        // Both the partial file and the finished file are removed, whichever the leg left behind.
        Discard(stagingPath + ".allalin-partial");
        Discard(stagingPath);

        // A failed upload, or a service without a listing cache, has nothing to evict. Its staged
        // files are already removed above.
        if (landedAt is not { } landed || _listings is null)
        {
            return;
        }

        var (connectionId, destPath) = landed;

        // The destination folder has changed, so its cached listing is dropped rather than left
        // stale until someone refreshes it.
        var parent = ParentOf(destPath);

        try
        {
            await _listings.EvictAsync(connectionId, parent).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The cached listing of {Path} of connection {ConnectionId} could not be dropped after a copy across Connections landed there, so it may be stale until it is refreshed", parent, connectionId);
        }
    }

    /// <summary>
    /// Removes the staged copies under <see cref="StagingRoot"/> that no queue row still needs, once they
    /// are older than <see cref="MinimumStagingAge"/>, and returns how many files went.
    /// </summary>
    private async Task<int> CleanUpStagingAsync(CancellationToken cancellationToken)
    {
        if (_queue is null || !Directory.Exists(StagingRoot))
        {
            return 0;
        }

        var now = _timeProvider.GetUtcNow();
        var legs = await _queue.ListStagedCopyLegsAsync(StagingRoot, cancellationToken).ConfigureAwait(false);
        var needed = legs.Where(row => IsStillNeeded(row, now))
                         .Select(row => Path.GetFullPath(IsStagedDownload(row) ? row.DestPath : row.SourcePath))
                         .ToHashSet(PathComparer);

        var removed = 0;
        foreach (var file in Directory.GetFiles(StagingRoot, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A partial belongs to the staged copy it is becoming.
            var staged = file.EndsWith(LocalTransferFileStore.PartialSuffix, StringComparison.Ordinal)
                ? file[..^LocalTransferFileStore.PartialSuffix.Length]
                : file;
            if (needed.Contains(Path.GetFullPath(staged))
                || now - new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero) < MinimumStagingAge)
            {
                continue;
            }

            Discard(file);
            removed++;
        }

        return removed;
    }

    /// <summary>
    /// Whether a row still needs its staged copy: it has not settled yet, or it failed within
    /// <see cref="FailedStagingRetention"/>.
    /// </summary>
    private bool IsStillNeeded(Allalin.Core.TransferQueueItem row, DateTimeOffset now)
    {
        if (IsUnsettled(row))
        {
            return true;
        }

        // A failed row keeps its staged copy while its last update is within
        // FailedStagingRetention. With the 7-day default, a row failed 3 days ago is kept, and one
        // failed 8 days ago is not.
        return row.State == TransferState.Failed &&
            row.UpdatedAt >= now - FailedStagingRetention;
    }

    /// <summary>
    /// Whether a row has still to settle - including one waiting to be retried after a temporary
    /// failure.
    /// </summary>
    private static bool IsUnsettled(Allalin.Core.TransferQueueItem row)
    {
        // A row waiting to be retried still counts as unsettled, so its staged copy is kept.
        return row.State is TransferState.Active or TransferState.Queued
            || row.IsWaitingToBeRetried;
    }

    /// <summary>
    /// Whether a row is a download into Allalin's staging folder, which is where the contents of a
    /// copy across Connections go.
    /// </summary>
    private bool IsStagedDownload(Allalin.Core.TransferQueueItem row)
    {
        return row.Operation == TransferOperation.Download && IsUnderStagingRoot(row.DestPath);
    }

    private bool IsStagedUpload(Allalin.Core.TransferQueueItem row)
    {
        return row.Operation == TransferOperation.Upload && IsUnderStagingRoot(row.SourcePath);
    }

    /// <summary>
    /// Whether an upload row is the upload leg of this copy across Connections: the same destination
    /// connection, staged source and destination path.
    /// </summary>
    private static bool IsUploadOf(Allalin.Core.TransferQueueItem upload, CrossConnectionCopy copy)
    {
        return upload.ConnectionId == copy.DestinationConnectionId &&
            PathComparer.Equals(upload.SourcePath, copy.StagingPath) &&
            upload.DestPath == copy.DestinationPath;
    }

    /// <summary>The identity of one leg of a copy across Connections.</summary>
    private readonly record struct LegKey(Guid ConnectionId, string SourcePath, string DestPath);

    private static LegKey KeyOf(Allalin.Core.TransferQueueItem download)
    {
        return new LegKey(download.ConnectionId, download.SourcePath, download.DestPath);
    }

    /// <summary>
    /// The downloads' follow-ups keyed by their identity, taken in the order the rows were created,
    /// so the latest row wins if there is ever more than one for the same leg.
    /// </summary>
    private static Dictionary<LegKey, Allalin.Core.CopyFollowUp> FollowUpsByKey(IEnumerable<Allalin.Core.TransferQueueItem> downloads)
    {
        var followUps = new Dictionary<LegKey, Allalin.Core.CopyFollowUp>();
        // Rows are taken oldest first, so a later row for the same leg overwrites an earlier one.
        // For example, two rows created at 09:00 and 09:05 keep the 09:05 follow-up.
        foreach (var row in downloads.OrderBy(row => row.CreatedAt))
        {
            if (row.FollowUp is { } followUp)
            {
                followUps[KeyOf(row)] = followUp;
            }
        }

        return followUps;
    }

    private void Discard(string stagingPath)
    {
        try
        {
            if (File.Exists(stagingPath))
            {
                File.Delete(stagingPath);
            }

            // The copy's own folder goes too, but only once it is empty, and never above the
            // staging root.
            var folder = Path.GetDirectoryName(Path.GetFullPath(stagingPath));
            // Walks up one folder at a time and deletes each folder while it is empty. It stops at
            // the staging root, because IsUnderStagingRoot is false for the root itself. A folder
            // that still holds another copy's file stops the walk.
            while (folder is not null && IsUnderStagingRoot(folder) && Directory.Exists(folder) &&
                   Directory.GetFileSystemEntries(folder).Length == 0)
            {
                Directory.Delete(folder);
                folder = Path.GetDirectoryName(folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "The staged copy {StagingPath} could not be removed", stagingPath);
        }
    }

    private bool IsUnderStagingRoot(string path)
    {
        return IsInside(path, StagingRoot);
    }

    private static bool IsInside(string path, string folder)
    {
        var full = Path.GetFullPath(path);
        var parent = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;

        // The folder gets a trailing separator before the prefix test, so a sibling such as
        // "staging2" is not taken as inside "staging", and the staging root itself is never inside
        // itself. Paths are compared case-sensitively only on Linux, as in PathComparer.
        return full.StartsWith(parent, OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    private static string ParentOf(string path)
    {
        // Remote paths use '/' and are read without their leading and trailing slashes. For
        // example, "/a/b/c.txt" gives "a/b", and "/c.txt" gives the empty string, the top of the
        // connection.
        var trimmed = path.Trim('/');
        var separator = trimmed.LastIndexOf('/');
        return separator < 0 ? string.Empty : trimmed.Substring(0, separator);
    }

    private enum UploadAlready
    {
        None = 0,
        Waiting = 1,
        Landed = 2,
    }
}
