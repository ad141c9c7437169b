using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Allalin.Core;
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;

namespace Allalin.Providers;

/// <summary>
/// An <see cref="ICloudProvider"/> backed by Azure Blob Storage.
///
/// A file that fits one block is uploaded through the SDK's own upload; a larger one is staged as
/// MD5-validated blocks and committed at the end, so an interrupted upload can be resumed.
/// Downloads are ranged, so they can resume from an offset.
/// </summary>
public sealed partial class AzureBlobProvider : ICloudProvider, IResumableUploadProvider, IVersionHistoryProvider, IAsyncDisposable, IDisposable
{
    private readonly Func<AzureBlobProviderConfig, BlobContainerClient> _containerFactory;
    private readonly int? _maxResultsPerPage;
    private readonly AzureBlobTransferOptions _transferOptions;
    private readonly ProviderLifetime _lifetime = new("AzureBlobProvider");
    private ProviderSession? _session;
    private BlobContainerClient? _container;

    /// <summary>
    /// <param name="containerFactory">
    /// Turns a configuration into a container client. The module wires this to the real SDK; tests
    /// supply an in-memory fake, so no network and no live account is ever needed to test this class.
    /// </param>
    /// </summary>
    public AzureBlobProvider(
        Func<AzureBlobProviderConfig, BlobContainerClient> containerFactory,
        int? maxResultsPerPage = null,
        AzureBlobTransferOptions? transferOptions = null)
    {
        ArgumentNullException.ThrowIfNull(containerFactory);
        if (maxResultsPerPage is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxResultsPerPage), maxResultsPerPage,
                "Page size must be positive; pass null to let the backend choose.");
        }

        _containerFactory = containerFactory;
        _maxResultsPerPage = maxResultsPerPage;
        _transferOptions = transferOptions ?? AzureBlobTransferOptions.Default;
    }

    /// <summary>
    /// Establishes a session from <paramref name="credentials"/>.
    ///
    /// This proves the container is reachable and the credentials carry over to it before returning
    /// rather than discovering that at the first listing. A missing container, a wrong account key,
    /// and a firewall that blocks the caller all surface here, so the UI can report them against
    /// the connection dialog the user is looking at.
    /// </summary>
    public async Task<ProviderSession> ConnectAsync(
        ProviderCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        // The operation token links the caller's token to the provider's lifetime, so disposing
        // the provider cancels this call; it replaces the caller's token from here on.
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        ArgumentNullException.ThrowIfNull(credentials);
        _lifetime.ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();

        var config = AzureBlobProviderConfig.FromCredentials(credentials);
        // The previous session is dropped before the handshake, so a failed connect leaves the
        // provider disconnected rather than on the old container.
        ResetSession();

        var container = _containerFactory(config);
        try
        {
            // A container client is only a name and a set of credentials until it is asked something.
            // Asking for its properties is what actually reaches the wire, and it is a metadata-only
            // call, no listing, so it is a fine handshake.
            await container.GetPropertiesAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested)
        {
            // Connect asked about the whole container, never about the configured root path; the
            // scope says which, so the UI does not lead the user to troubleshoot the wrong one.
            throw new AzureBlobProviderException(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeConnectFailure(config, exception),
                exception,
                AzureBlobErrorMapping.ToFailureScope(exception));
        }

        // The container and config are stored only after the handshake succeeds, so
        // RequireConnection never hands out an unverified client.
        _container = container;
        Config = config;
        _session = ProviderSession.Create(
            credentials.ConnectionId,
            credentials.ProviderType,
            credentials.RootPath);

        return _session;
    }

    public IAsyncEnumerable<StorageItem> ListAsync(
        string path,
        CancellationToken cancellationToken = default) =>
        _lifetime.Track(token => ListItemsAsync(path, token), cancellationToken);

    /// <summary>
    /// The lifetime registration is released on the first enumeration step. <c>yield</c> makes this
    /// body lazy, which is the interface's cancellation-at-the-first-step contract — but leaving
    /// the registration open until the enumerator is disposed would stall Dispose for the whole
    /// enumeration, exactly what a long listing of a large container would hit.
    /// </summary>
    private async IAsyncEnumerable<StorageItem> ListItemsAsync(
        string path,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (container, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(path);

        var prefix = ToPrefix(path);
        cancellationToken.ThrowIfCancellationRequested();

        // Paging the hierarchy one level down (rather than flat-listing everything) keeps memory
        // bounded for a container with millions of blobs.
        var page = container.GetBlobsByHierarchyAsync(
            prefix: prefix,
            delimiter: "/",
            traits: BlobTraits.None,
            states: BlobStates.None,
            cancellationToken: cancellationToken);

        // A null page size leaves the choice to the service; the constructor rejects zero and
        // negatives.
        var pages = page.AsPages(pageSizeHint: _maxResultsPerPage);
        var pageEnumerator = pages.GetAsyncEnumerator(cancellationToken);
        // The page enumerator is disposed even when the consumer stops early, which releases the
        // underlying request.
        await using var disposePages = pageEnumerator.ConfigureAwait(false);

        while (true)
        {
            bool hasPage;
            try
            {
                hasPage = await pageEnumerator.MoveNextAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException
                                              || !cancellationToken.IsCancellationRequested)
            {
                throw new AzureBlobProviderException(
                    AzureBlobErrorMapping.ToErrorReason(exception),
                    DescribeListFailure(config, path, exception),
                    exception,
                    AzureBlobErrorMapping.ToFailureScope(exception));
            }

            if (!hasPage)
            {
                yield break;
            }

            // Only the fetch of a page is wrapped; exceptions raised while the consumer handles a
            // yielded item are not turned into list failures.
            foreach (var item in Normalize(pageEnumerator.Current.Values, prefix, config, path))
            {
                yield return item;
            }
        }
    }

    public async Task<TransferResult> UploadAsync(
        Stream source,
        string destinationPath,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (container, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destinationPath);

        // Written as one object here; UploadInSessionAsync is what stages blocks into one.
        var blobName = ToBlobName(destinationPath);
        cancellationToken.ThrowIfCancellationRequested();

        // A null total means the length is unknown; the reporter then has nothing to compute a
        // percentage from.
        var totalBytes = RemainingLengthOf(source);
        var reporter = new CumulativeProgressReporter(progress, totalBytes);
        try
        {
            // Ceilings are set explicitly rather than inherited from the library's defaults, so
            // what a service sees is a property of this provider instead of of whichever Azure.Core
            // release happened to be resolved at build time. Block size is also what UploadInSession
            // compares a file against, so the two paths cannot drift apart.
            var options = new BlobUploadOptions
            {
                ProgressHandler = new ByteCountProgress(reporter),
                TransferOptions = new StorageTransferOptions
                {
                    InitialTransferSize = _transferOptions.BlockSizeBytes,
                    MaximumTransferSize = _transferOptions.BlockSizeBytes,
                    MaximumConcurrency = _transferOptions.MaximumConcurrency,
                },
            };
            await container.GetBlobClient(blobName)
                .UploadAsync(source, options, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested)
        {
            // Any failure is reported rather than dressed up as a success.
            return TransferResult.Failed(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeUploadFailure(config, blobName, exception),
                reporter.BytesTransferred);
        }

        // When the stream cannot report its remaining length, the bytes actually counted by the
        // progress handler stand in for the total.
        var finalBytes = totalBytes ?? reporter.BytesTransferred;
        reporter.Report(finalBytes);
        return TransferResult.Completed(finalBytes);
    }

    public async Task<TransferResult> UploadInSessionAsync(
        ResumableUploadSource source,
        string destinationPath,
        IUploadSessionJournal journal,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (container, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destinationPath);
        ArgumentNullException.ThrowIfNull(journal);

        var blobName = ToBlobName(destinationPath);
        cancellationToken.ThrowIfCancellationRequested();

        var stored = UploadSessionStates.ReadAzure(await journal.LoadAsync(cancellationToken).ConfigureAwait(false));
        if (stored is not null
            && (!string.Equals(stored.Container, config.ContainerName, StringComparison.Ordinal)
                || !string.Equals(stored.Blob, blobName, StringComparison.Ordinal)
                || !UploadSessionStates.IsForThisFile(stored.Length, stored.SourceVersion, source)))
        {
            // A session recorded for another container, another blob, or a source whose length or
            // version no longer matches cannot be resumed, so it is dropped and a fresh one
            // planned. The clear ignores the caller's token so a cancellation cannot leave a stale
            // session behind.
            await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
            stored = null;
        }

        // A file that fits one request has nothing to stage and nothing worth keeping: committing
        // it is the transfer, so a failure before the commit leaves no blob and no block list, and
        // there is nothing invented to clean up afterwards.
        if (source.Length <= _transferOptions.BlockSizeBytes)
        {
            if (stored is not null)
            {
                await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
            }

            var wholeFile = await source.OpenRangeAsync(0, source.Length, cancellationToken)
                .ConfigureAwait(false);
            await using var disposeWholeFile = wholeFile.ConfigureAwait(false);
            // The whole file goes through UploadAsync, which has its own lifetime registration and
            // failure reporting.
            return await UploadAsync(wholeFile, destinationPath, progress, cancellationToken)
                .ConfigureAwait(false);
        }

        var blob = container.GetBlockBlobClient(blobName);
        var reporter = new CumulativeProgressReporter(progress, source.Length);
        var session = stored;
        var staged = new Dictionary<string, long>(StringComparer.Ordinal);
        try
        {
            if (session is not null)
            {
                // The stored session's nonce and block size are reused, so only blocks named with
                // that nonce can match below.
                staged = await ListUncommittedBlocksAsync(blob, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                session = new AzureUploadSession(
                    "azure-blocks",
                    config.ContainerName,
                    blobName,
                    Guid.NewGuid().ToString("N"),
                    _transferOptions.SessionBlockSizeFor(source.Length),
                    source.Length,
                    source.Version);
                // A source that cannot be resumed gets no journal entry, so nothing is left to
                // match against it later.
                if (source.CanBeResumed)
                {
                    await journal.SaveAsync(UploadSessionStates.Write(session), CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested)
        {
            return TransferResult.Failed(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeUploadFailure(config, blobName, exception),
                0);
        }

        // Block IDs are numbered from 1, so block N's ID sits at index N - 1 of blockIds. The
        // whole list is computed, not only the missing ones, because the commit must name every
        // block in order.
        var parts = UploadSessionParts.Plan(source.Length, session.BlockSize);
        var blockIds = parts.Select(block => BlockIdFor(session.Nonce, block.Number)).ToList();

        // A staged block only counts when its size is right: a block left over from an attempt at
        // a different block size shares nothing with this offset and is simply staged again over
        // itself.
        var missing = parts
            .Where(block => !staged.TryGetValue(blockIds[block.Number - 1], out var stagedLength)
                            || stagedLength != block.Length)
            .ToList();
        // The bytes already held by the service count as done from the start, so a resumed
        // upload's bar begins where the last one stopped. For example, a 100 MB source with 30 MB
        // still missing starts at 70 MB.
        var partProgress = new PartProgress(reporter, source.Length - missing.Sum(block => block.Length));
        partProgress.Start();

        try
        {
            await UploadSessionParts.RunAsync(
                missing,
                _transferOptions.MaxParallelUploads,
                async (block, token) =>
                {
                    // The MD5 is computed from its own opened range before the stage opens a
                    // second one, so hashing does not consume the stream being sent.
                    var checksum = await Md5OfRangeAsync(source, block, token).ConfigureAwait(false);
                    // The SDK rewinds a block it sends again, so the block is held in memory.
                    var part = await UploadSessionParts.ReadPartAsync(source, block, token)
                        .ConfigureAwait(false);
                    await using var disposePart = part.ConfigureAwait(false);
                    try
                    {
                        await blob.StageBlockAsync(
                            blockIds[block.Number - 1],
                            part,
                            new BlockBlobStageBlockOptions
                            {
                                ProgressHandler = new PartBytesProgress(partProgress, block.Number),
                                // The service recomputes the MD5 and answers a mismatch with
                                // InvalidBlockHash, so a block damaged on the wire is rejected
                                // instead of becoming part of the assembled object.
                                TransferValidation = new UploadTransferValidationOptions
                                {
                                    ChecksumAlgorithm = StorageChecksumAlgorithm.MD5,
                                    PrecalculatedChecksum = checksum,
                                },
                            },
                            token).ConfigureAwait(false);
                    }
                    catch
                    {
                        // What stays for the next attempt is the part's last whole report, so the
                        // bar falls back to it rather than to where this attempt died partway.
                        partProgress.Abandoned(block.Number);
                        throw;
                    }

                    partProgress.Finished(block.Number, block.Length);
                },
                cancellationToken).ConfigureAwait(false);

            // The source changed between planning and now: the staged blocks stitch together
            // bytes of two different files, so committing or keeping the session would preserve
            // the corruption.
            if (source.CanBeResumed && !await source.IsUnchangedAsync(cancellationToken).ConfigureAwait(false))
            {
                await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
                return TransferResult.Failed(ErrorReason.Unknown, SourceChangedText);
            }

            // The commit names every block ID in plan order; it is this call, not the stages, that
            // makes the blob exist with the assembled content.
            await blob.CommitBlockListAsync(
                blockIds,
                new CommitBlockListOptions(),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested)
        {
            // A block list that no longer adds up to the source (blocks that lost their uncommitted
            // state, for one) makes every resume of the same work fail the same way: the session
            // is useless from here.
            if (exception is RequestFailedException requestFailed
                && (requestFailed.ErrorCode is "InvalidBlockList" or "InvalidBlockId"))
            {
                await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
            }

            return TransferResult.Failed(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeUploadFailure(config, blobName, exception),
                partProgress.StoredBytes());
        }

        // Clearing only after the commit succeeds means a crash between the two leaves a journal
        // that a later resume will find already satisfied or will restart.
        await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
        reporter.Report(source.Length);
        return TransferResult.Completed(source.Length);
    }

    public Task<Result> AbandonUploadSessionAsync(
        string sessionState,
        CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        RequireConnection();
        operation.Token.ThrowIfCancellationRequested();

        // Nothing is deleted on the service here; only the state's origin is checked, and
        // uncommitted blocks are left to the service to discard.
        return Task.FromResult(UploadSessionStates.ReadAzure(sessionState) is null
            ? Result.Failure(ErrorReason.Unknown, "That upload session was not started by the Azure Blob provider.")
            : Result.Success());
    }

    /// <summary>
    /// The MD5 of one part, for the service to validate every staged block against - a block that
    /// arrives damaged fails on its own rather than surfacing as a corrupt commit at the end.
    /// </summary>
    private static async Task<byte[]> Md5OfRangeAsync(
        ResumableUploadSource source, UploadPart block, CancellationToken cancellationToken)
    {
        var part = await source.OpenRangeAsync(block.Offset, block.Length, cancellationToken)
            .ConfigureAwait(false);
        await using var disposePart = part.ConfigureAwait(false);
        return await MD5.HashDataAsync(part, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The block IDs a session's blocks are staged under. The nonce keeps them unique to the
    /// session, so blocks left behind by a previous one cannot be mistaken for this one's.
    /// </summary>
    internal static string BlockIdFor(string nonce, int blockNumber) =>
        Convert.ToBase64String(
            Encoding.UTF8.GetBytes($"{nonce}-{blockNumber.ToString("D6", System.Globalization.CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// What the service already holds, as block ID to size. A blob that is not found holds
    /// nothing - the whole source is staged - rather than an error.
    /// </summary>
    private static async Task<Dictionary<string, long>> ListUncommittedBlocksAsync(
        BlockBlobClient blob, CancellationToken cancellationToken)
    {
        try
        {
            var response = await blob.GetBlockListAsync(
                    BlockListTypes.Uncommitted, conditions: null, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            var staged = new Dictionary<string, long>(StringComparer.Ordinal);
            // A response with no uncommitted list is read as nothing staged.
            foreach (var block in response.Value.UncommittedBlocks ?? [])
            {
                // Block names are the Base64 IDs from BlockIdFor, so they compare directly with
                // the planned IDs.
                staged[block.Name] = block.SizeLong;
            }

            return staged;
        }
        catch (RequestFailedException exception) when (exception.Status == 404)
        {
            // Only 404 is taken as empty; any other failure propagates to the caller's failure
            // handling.
            return new Dictionary<string, long>(StringComparer.Ordinal);
        }
    }

    public async Task<TransferResult> DownloadAsync(
        string sourcePath,
        Stream destination,
        long startOffset = 0,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (container, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(destination);
        // A negative offset is rejected; an offset at or past the blob's end is left to the
        // service to answer.
        ArgumentOutOfRangeException.ThrowIfNegative(startOffset);

        var blobName = ToBlobName(sourcePath);
        cancellationToken.ThrowIfCancellationRequested();

        // Opened as a ranged stream and copied across, so a resume appends to the caller's stream.
        // The range keeps a resume honest — without it, the already-copied [0, startOffset) prefix
        // would travel over the network only to be discarded.
        CumulativeProgressReporter? reporter = null;
        try
        {
            // HttpRange with only an offset asks for everything from startOffset to the end of the
            // blob.
            var response = await container.GetBlobClient(blobName)
                .DownloadStreamingAsync(new BlobDownloadOptions { Range = new HttpRange(startOffset) }, cancellationToken)
                .ConfigureAwait(false);
            using var download = response.Value;

            // The reporter is created only once the response is in, so a failure before then
            // reports 0 bytes transferred.
            reporter = new CumulativeProgressReporter(progress, RangeLengthOf(download));
            var bytesWritten = await CopyWithProgressAsync(
                    download.Content, destination, reporter, cancellationToken)
                .ConfigureAwait(false);
            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            reporter.Report(bytesWritten);
            return TransferResult.Completed(bytesWritten);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested)
        {
            return TransferResult.Failed(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeDownloadFailure(config, blobName, exception),
                reporter?.BytesTransferred ?? 0);
        }
    }

    public async Task<Result> DeleteAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (container, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(path);

        var blobName = ToBlobName(path);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // DeleteIfExists makes deleting a blob that is already gone a success rather than a
            // NotFound; a name that holds no blob may be a folder made with New folder, whose marker
            // is deleted instead.
            if (!(await container.GetBlobClient(blobName)
                .DeleteIfExistsAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false)).Value)
            {
                await container.GetBlobClient(ToMarkerName(blobName))
                    .DeleteIfExistsAsync(cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested)
        {
            return Result.Failure(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeDeleteFailure(config, blobName, exception));
        }

        return Result.Success();
    }

    /// <summary>
    /// Copies to <paramref name="destinationPath"/> and deletes the source. Moving a blob onto
    /// itself is accepted as a no-op. The copy's completion is waited out before the delete —
    /// <c>StartCopyFromUriAsync</c> alone only <i>schedules</i> the copy, and deleting right after
    /// it would leave the destination empty.
    /// </summary>
    public async Task<Result> MoveAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (container, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(destinationPath);

        var sourceName = ToBlobName(sourcePath);
        var destinationName = ToBlobName(destinationPath);
        cancellationToken.ThrowIfCancellationRequested();

        // Names are compared after mapping to blob names, so two different paths that map to the
        // same blob are treated as the same.
        if (string.Equals(sourceName, destinationName, StringComparison.Ordinal))
        {
            return Result.Success();
        }

        var source = container.GetBlobClient(sourceName);

        try
        {
            var copyOperation = await container.GetBlobClient(destinationName)
                .StartCopyFromUriAsync(source.Uri, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // Waiting here means a copy that cannot finish surfaces as a failure before the source
            // is touched.
            await copyOperation.WaitForCompletionAsync(cancellationToken).ConfigureAwait(false);
            if (CopyStatusOf(copyOperation) != "success")
            {
                return Result.Failure(
                    ErrorReason.Unknown,
                    $"Copying '{sourceName}' to '{destinationName}' in container '{config.ContainerName}' at " +
                    $"{EndpointOf(config)} did not complete, so the file was not moved and the source was kept.");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested)
        {
            return Result.Failure(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeMoveCopyFailure(config, sourceName, destinationName, exception));
        }

        try
        {
            // If this delete fails, the destination copy stays and the failure text names both, so
            // the user knows the data now exists twice.
            await source.DeleteIfExistsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested)
        {
            return Result.Failure(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeMoveDeleteFailure(config, sourceName, destinationName, exception));
        }

        return Result.Success();
    }

    /// <summary>
    /// Copies <paramref name="sourcePath"/> to <paramref name="destinationPath"/> inside the
    /// container, and waits for the copy before returning.
    /// </summary>
    /// <remarks>
    /// Until the copy's final status is observed, the destination is a blob whose copy is still
    /// pending; reporting that as a success would tell the caller the copy finished while the
    /// source still held the only copy of the data. So the copy is started, its operation ID is
    /// held, and the status is polled to a terminal state — and an operation that does not reach
    /// <see cref="CopyStatus.Success"/> is an error, with the half-written destination cleaned up.
    ///
    /// When the copy fails, the whole-container scope (the container itself missing) is checked
    /// separately: <c>StartCopyFromUriAsync</c> also answers 404 for a missing *source* blob, and
    /// reading that as a lost connection would mislead the user about which of the two things
    /// they mistyped.
    /// </remarks>
    public async Task<CopyResult> CopyAsync(
        string sourcePath,
        string destinationPath,
        bool overwrite,
        CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var (container, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(destinationPath);

        var sourceName = ToBlobName(sourcePath);
        var destinationName = ToBlobName(destinationPath);
        cancellationToken.ThrowIfCancellationRequested();

        // A blob "copied onto itself" changes nothing and costs a copy, so it is a success.
        if (string.Equals(sourceName, destinationName, StringComparison.Ordinal))
        {
            return CopyResult.Copied(true, 0);
        }

        // Checked only when something turned on it: a container that vanished between the two
        // calls otherwise surfaces as the same 404 a race in normal use would produce, and the
        // caller could not tell a dead connection from a missing source blob.
        async Task<CopyResult?> ContainerGoneFailure()
        {
            // The existence check runs with the caller's token; if it throws, that exception
            // escapes in place of the copy's failure.
            if (!await container.ExistsAsync(cancellationToken).ConfigureAwait(false))
            {
                return CopyResult.Failed(
                    ErrorReason.NetworkFailure,
                    $"Container '{config.ContainerName}' no longer exists at {EndpointOf(config)}, so nothing " +
                    "was copied. Disconnect and reconnect to Azure Blob Storage, then try again.");
            }

            return null;
        }

        var source = container.GetBlobClient(sourceName);
        var destination = container.GetBlobClient(destinationName);

        // The operation object is what carries the copy ID, and cancelling a wait does not cancel
        // the copy — so the ID has to be held for the abort below to mean anything.
        CopyFromUriOperation copy;
        try
        {
            copy = await destination.StartCopyFromUriAsync(
                    source.Uri,
                    new BlobCopyFromUriOptions
                    {
                        DestinationConditions = overwrite
                            ? null
                            : new BlobRequestConditions { IfNoneMatch = ETag.All },
                    },
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (RequestFailedException exception) when (!overwrite && exception.Status == 409)
        {
            // Without overwrite, a destination already there is reported rather than replaced.
            return CopyResult.DestinationExists();
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested)
        {
            var gone = await ContainerGoneFailure().ConfigureAwait(false);
            return gone ?? CopyResult.Failed(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeCopyFailure(config, sourceName, destinationName, exception));
        }

        // The ID is taken before the wait so the abort can still name the copy when the wait is
        // cancelled.
        var copyId = copy.Id;
        try
        {
            // No timeout is imposed: the wait is bounded by a cancellation token at every level
            // above this one.
            await copy.WaitForCompletionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cleanup runs without the cancelled token so it can still reach the service; the
            // cancellation is then rethrown unchanged.
            await AbandonCopyQuietlyAsync(destination, copyId, removeDestination: true).ConfigureAwait(false);
            throw;
        }
        catch (Exception exception)
        {
            // An operation that no longer exists at the destination answers 404, which on its own
            // reads as a lost connection; the container being gone is the only scope that can.
            var gone = await ContainerGoneFailure().ConfigureAwait(false);
            return gone ?? CopyResult.Failed(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeCopyFailure(config, sourceName, destinationName, exception));
        }

        switch (CopyStatusOf(copy))
        {
            case "success":
                // copy.Value is the number of bytes the service reports as copied.
                return CopyResult.Copied(true, copy.Value);

            case "aborted":
                // Another operation against the destination aborted ours; nothing was written.
                return CopyResult.Failed(
                    ErrorReason.Unknown,
                    $"Copying '{sourceName}' to '{destinationName}' in container '{config.ContainerName}' at " +
                    $"{EndpointOf(config)} was aborted while it was in progress, so no file was copied. Try " +
                    "again.");

            default:
                // Failed, or Pending past the end of the wait: the destination is unfinished and
                // must not be left behind as a zero-length object presented as the result.
                await AbandonCopyQuietlyAsync(destination, copyId, removeDestination: true).ConfigureAwait(false);
                return CopyResult.Failed(
                    ErrorReason.Unknown,
                    $"Copying '{sourceName}' to '{destinationName}' in container '{config.ContainerName}' at " +
                    $"{EndpointOf(config)} did not complete, so the file was not copied.");
        }
    }

    /// <summary>
    /// Stops a copy that nothing will wait for any more, and never lets the attempt itself become a
    /// second failure on top of the one being reported.
    /// </summary>
    private static async Task AbandonCopyQuietlyAsync(
        BlobClient destination, string copyId, bool removeDestination)
    {
        try
        {
            // The abort is attempted even when the copy already ended; a failure here is
            // swallowed, and the delete is then skipped.
            await destination.AbortCopyFromUriAsync(copyId).ConfigureAwait(false);
            if (removeDestination)
            {
                await destination.DeleteIfExistsAsync().ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // The original failure is already on its way to the caller; this cleanup is advisory.
        }
    }

    private static string DescribeCopyFailure(
        AzureBlobProviderConfig config, string sourceName, string destinationName, Exception exception)
    {
        var endpoint = EndpointOf(config);
        return AzureBlobErrorMapping.ToErrorReason(exception) switch
        {
            ErrorReason.AuthFailure =>
                $"The credentials for container '{config.ContainerName}' at {endpoint} were rejected " +
                $"while copying '{sourceName}' to '{destinationName}'. Nothing was copied; reconnect " +
                "and try again.",
            ErrorReason.PermissionDenied =>
                $"Copying '{sourceName}' to '{destinationName}' in container '{config.ContainerName}' was " +
                $"refused. The credentials are valid but not allowed to read the source or write the " +
                $"destination. Nothing was copied.",
            ErrorReason.NotFound =>
                $"'{sourceName}' was not found in container '{config.ContainerName}' at {endpoint}, " +
                $"so it could not be copied. Either the blob or the container itself is gone.",
            ErrorReason.NetworkFailure =>
                $"Could not reach {endpoint} to copy '{sourceName}' to '{destinationName}' in " +
                $"container '{config.ContainerName}'. Nothing was copied. Check the network " +
                "connection, then try again.",
            _ =>
                $"Copying '{sourceName}' to '{destinationName}' in container '{config.ContainerName}' at " +
                $"{endpoint} failed, so nothing was copied: {exception.Message}",
        };
    }

    public async Task<FolderCreationResult> CreateFolderAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        // This method takes no lifetime registration, so disposing the provider does not cancel or
        // wait for it.
        cancellationToken.ThrowIfCancellationRequested();
        var (container, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(path);

        var name = ToBlobName(path);
        var markerName = ToMarkerName(name);
        var marker = container.GetBlobClient(markerName);
        try
        {
            // A conditional create instead of "check whether it exists, then create it": the gap
            // between those two steps is a window another writer can appear in, which would turn
            // a creation that succeeded into an error about a folder that in fact exists.
            await marker.UploadAsync(
                    Stream.Null,
                    new BlobUploadOptions { Conditions = new BlobRequestConditions { IfNoneMatch = ETag.All } },
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (RequestFailedException exception) when (exception.Status == 409)
        {
            // Something already holds this name. Saying so unless it is itself a folder marker
            // would let a folder be created on top of a file.
            return await WhatIsInTheWayAsync(container, config, name, markerName, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested)
        {
            return FolderCreationResult.Failed(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeCreateFolderFailure(config, name, exception));
        }

        return FolderCreationResult.Created();
    }

    private static async Task<FolderCreationResult> WhatIsInTheWayAsync(
        BlobContainerClient container,
        AzureBlobProviderConfig config,
        string name,
        string markerName,
        CancellationToken cancellationToken)
    {
        // The marker name is checked before the bare name, so an existing marker answers
        // AlreadyExists even when a file also holds the bare name.
        foreach (var candidate in new[] { markerName, name })
        {
            try
            {
                var response = await container.GetBlobClient(candidate)
                    .GetPropertiesAsync(cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                var isAFolderMarker = IsFlaggedAsFolder(response.Value.Metadata)
                    || (candidate == markerName && response.Value.ContentLength == 0);

                return isAFolderMarker
                    ? FolderCreationResult.AlreadyExists()
                    : FolderCreationResult.Failed(
                        ErrorReason.Unknown,
                        $"A file named '{name}' is already in container '{config.ContainerName}', so a folder " +
                        "cannot be created there.");
            }
            catch (RequestFailedException exception) when (exception.Status == 404)
            {
            }
        }

        // Neither name was found by the time of the check, so the conflicting object vanished in
        // between; that is reported as the folder already existing rather than as an error.
        return FolderCreationResult.AlreadyExists();
    }
}
