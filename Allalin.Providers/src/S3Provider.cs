/*
 * Adapts an S3-compatible bucket to the app's provider contract. Paths become object keys, folders
 * become key prefixes ending in "/" or zero-length marker objects, and each file operation becomes
 * one or a few S3 requests. ConnectAsync has to succeed first: it builds a client through the
 * injected factory, checks the bucket with HeadBucket, and stores the client and config that
 * RequireConnection hands to every later operation. Most operations open a scope on the shared
 * _lifetime, validate their arguments, and turn service errors into a result value or a provider
 * exception whose message is chosen by error reason. Resumable uploads keep multipart-upload state
 * in a caller-supplied journal, so a later call can ask the service which parts arrived and send
 * only the rest.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>A cloud provider that stores files as objects in an AWS S3 bucket or any service that implements the same API.</summary>
public sealed partial class S3Provider : ICloudProvider, IResumableUploadProvider, IVersionHistoryProvider, IAsyncDisposable, IDisposable {
  /// <summary>
  /// SupportsCapability answers from this set alone, so any flag not listed here reports as
  /// unsupported. The set is static and shared by every instance.
  /// </summary>
  private static readonly HashSet<CapabilityFlag> Capabilities = [
    CapabilityFlag.ServerSideMove, CapabilityFlag.ServerSideCopy, CapabilityFlag.Folders,
    CapabilityFlag.VersionHistory, CapabilityFlag.ShareLinks, CapabilityFlag.ResumableDownload, CapabilityFlag.ResumableUploadSession
  ];

  /// <summary>
  /// Called once per ConnectAsync to build the client for that connection. The provider disposes
  /// the client it returns when HeadBucket fails, when a later connect replaces it, and on
  /// disposal.
  /// </summary>
  private readonly Func<S3ProviderConfig, IAmazonS3> _clientFactory;
  /// <summary>
  /// Sent as MaxKeys on folder listings and version listings. Null leaves the page size to the
  /// service.
  /// </summary>
  private readonly int? _maxKeysPerPage;
  /// <summary>
  /// Supplies the multipart threshold, the part sizes and the download buffer size used by the
  /// transfer methods.
  /// </summary>
  private readonly S3TransferOptions _transferOptions;

  /// <summary>The live S3 client, once connected.</summary>
  private IAmazonS3? _client;

  /// <summary>The connection token handed back by <see cref="ConnectAsync"/>.</summary>
  private ProviderSession? _session;

  /// <summary>The lifecycle of this provider instance.</summary>
  private readonly ProviderLifetime _lifetime = new(nameof(S3Provider), null);

  /// <summary>Initializes a provider with a factory that builds a client from the <see cref="S3ProviderConfig">connection settings</see>.</summary>
  public S3Provider(Func<S3ProviderConfig, IAmazonS3> clientFactory, int? maxKeysPerPage = null, S3TransferOptions? transferOptions = null) {
    ArgumentNullException.ThrowIfNull(clientFactory);
    // The pattern "is <= 0" matches only a non-null value. Null therefore passes and means the
    // backend chooses, while 0 or -5 throws.
    if (maxKeysPerPage is <= 0) {
      throw new ArgumentOutOfRangeException(nameof(maxKeysPerPage), maxKeysPerPage, "Page size must be positive; pass null to let the backend choose.");
    }
    _clientFactory = clientFactory;
    _maxKeysPerPage = maxKeysPerPage;
    // S3TransferOptions.Default is used when the caller passes no options.
    _transferOptions = transferOptions ?? S3TransferOptions.Default;
  }

  public async Task<ProviderSession> ConnectAsync(ProviderCredentials credentials, CancellationToken cancellationToken = default) {
    // From here on, every request in the method uses the token of the lifetime operation in place
    // of the caller's token. The using ends the operation when the method returns or throws.
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;
    ArgumentNullException.ThrowIfNull(credentials);
    _lifetime.ThrowIfDisposed();
    cancellationToken.ThrowIfCancellationRequested();

    // The credentials are parsed before the old session is dropped. If FromCredentials throws, any
    // earlier connection stays as it was.
    var config = S3ProviderConfig.FromCredentials(credentials);
    // Disposes any earlier client before the new one is checked. From this point a failed connect
    // leaves the provider with no connection, not on the previous bucket.
    ResetSession();

    var client = _clientFactory(config);
    // HeadBucket is the connectivity and credential check: it proves the bucket exists, that these
    // credentials can reach it, and that the endpoint answers.
    try {
      await client.HeadBucketAsync(new HeadBucketRequest { BucketName = config.Bucket }, cancellationToken).ConfigureAwait(false);
    } catch (Exception exception) {
      // The new client is disposed on every failure path, because it is never stored.
      client.Dispose();
      // Only cancellation of this operation's own token is rethrown unchanged. An
      // OperationCanceledException raised while that token is not cancelled is reported as a
      // connect failure, like any other error.
      if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested) {
        throw;
      }
      // The reason and failure scope come from S3ErrorMapping. DescribeConnectFailure picks the
      // user-facing wording for that same reason.
      throw new S3ProviderException(S3ErrorMapping.ToErrorReason(exception), DescribeConnectFailure(config, exception), exception, S3ErrorMapping.ToFailureScope(exception));
    }

    // Client, Config and session are stored only after HeadBucket has succeeded, so
    // RequireConnection refuses every operation until a connect has fully passed.
    _client = client;
    Config = config;
    _session = ProviderSession.Create(credentials.ConnectionId, credentials.ProviderType, credentials.RootPath);
    return _session;
  }

  /// <summary>
  /// The listing is wrapped with _lifetime.Track instead of Begin because the body is an async
  /// iterator that runs only as the caller enumerates. ListItemsAsync receives the token that Track
  /// supplies.
  /// </summary>
  public IAsyncEnumerable<StorageItem> ListAsync(string path, CancellationToken cancellationToken = default)
      => _lifetime.Track(token => ListItemsAsync(path, token), cancellationToken);

  private async IAsyncEnumerable<StorageItem> ListItemsAsync(string path, [EnumeratorCancellation] CancellationToken cancellationToken = default) {
    // Iterator bodies start on the first MoveNextAsync. This check therefore fires on the first
    // iteration, not when ListAsync is called.
    var (client, config) = RequireConnection();
    ArgumentNullException.ThrowIfNull(path);

    // For example, "/photos/trip/" and "photos/trip" both give the prefix "photos/trip/", while ""
    // or "/" give null, which lists the bucket root.
    var prefix = ToKeyPrefix(path);
    // Holds the last folder prefix that was yielded, so the same prefix is not returned twice in a
    // row, even when it repeats at the start of the next page.
    string? lastDirectory = null;
    string? continuationToken = null;

    // Paged (ListObjectsV2). The delimiter groups each folder's keys; folders are emitted while walking
    // each page's prefixes, so the first one shows up without first materializing the whole listing.
    do {
      cancellationToken.ThrowIfCancellationRequested();
      // Requests one page under the prefix with "/" as the delimiter. Service errors come back
      // from FetchPageAsync as S3ProviderException.
      ListObjectsV2Response page = await FetchPageAsync(client, config, prefix, continuationToken, cancellationToken).ConfigureAwait(false);

      foreach (string commonPrefix in page.CommonPrefixes ?? []) {
        // Only a repeat of the immediately preceding prefix is skipped. A prefix seen earlier but
        // not just before would be yielded again.
        if (string.Equals(commonPrefix, lastDirectory, StringComparison.Ordinal)) {
          continue;
        }
        lastDirectory = commonPrefix;
        // A common prefix made only of slashes trims to an empty name, and ToFolder returns null
        // for it, so nothing is yielded.
        if (ToFolder(commonPrefix) is { } folder) {
          yield return folder;
        }
      }

      // Within one page, folders are yielded before files. Across pages the two can interleave.
      foreach (var s3Object in page.S3Objects ?? []) {
        if (ToFile(s3Object, prefix) is { } file) {
          yield return file;
        }
      }

      // Returns null on the last page, which ends the loop. It throws when the page claims
      // truncation but gives no token.
      continuationToken = NextContinuationTokenOf(page, config, prefix);
    } while (continuationToken is not null);
  }

  public async Task<TransferResult> UploadAsync(Stream source, string destinationPath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default) {
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;
    // RequireConnection runs before the null checks, so a disposed or unconnected provider reports
    // that before any argument error.
    var (client, config) = RequireConnection();
    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(destinationPath);

    // A path that names the bucket root throws ArgumentException here, before any request is made.
    var key = ToObjectKey(destinationPath, nameof(destinationPath));
    // Throws for a seekable stream whose position is not 0. A non-seekable stream passes
    // unchecked.
    RequireSourceIsAtItsStart(source);
    cancellationToken.ThrowIfCancellationRequested();

    // A non-seekable stream gives no total, so progress runs without a known length and the final
    // count comes from the SDK callback.
    long? totalBytes = source.CanSeek ? source.Length : null;
    var reporter = new CumulativeProgressReporter(progress, totalBytes);

    // A fresh TransferUtility is made for each call, configured with the multipart threshold, and
    // disposed when the method ends.
    using var transferUtility = new TransferUtility(client, CreateTransferUtilityConfig());
    // AutoCloseStream set to false leaves the caller's stream open after the upload.
    // AutoResetStreamPosition lets the SDK rewind the stream when it needs to.
    var request = new TransferUtilityUploadRequest {
      BucketName = config.Bucket,
      Key = key,
      InputStream = source,
      AutoCloseStream = false,
      AutoResetStreamPosition = true
    };
    // The SDK callback is the only real progress signal from an SDK upload.
    request.UploadProgressEvent += (_, args) => reporter.Report(args.TransferredBytes);
    // Only a part size set in the options replaces the SDK's own choice.
    if (_transferOptions.PartSizeBytes is { } partSize) {
      request.PartSize = partSize;
    }

    try {
      // TransferUtility chooses between a single PUT and a multipart upload using the threshold
      // from CreateTransferUtilityConfig.
      await transferUtility.UploadAsync(request, cancellationToken).ConfigureAwait(false);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      // Failures are returned, not thrown. The result carries the bytes the callback had reported
      // so far, so the caller sees partial progress.
      return TransferResult.Failed(S3ErrorMapping.ToErrorReason(exception), DescribeUploadFailure(config, key, exception), reporter.BytesTransferred);
    }

    // With a known Length the full length is reported, even if the last callback fell short. For
    // example, a Length of 10,000 with the last event at 9,216 reports 10,000.
    long bytesWritten = totalBytes ?? reporter.BytesTransferred;
    reporter.Report(bytesWritten);
    return TransferResult.Completed(bytesWritten);
  }

  /// <summary>
  /// Sends the source as an S3 multipart upload that a later call can resume. It loads or starts a
  /// session, asks the service which parts it holds, sends the missing or mis-sized parts one at a
  /// time, completes the upload, and then clears the journal.
  /// </summary>
  public async Task<TransferResult> UploadInSessionAsync(ResumableUploadSource source, string destinationPath, IUploadSessionJournal journal, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default) {
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;

    var (client, config) = RequireConnection();
    ArgumentNullException.ThrowIfNull(source);
    ArgumentNullException.ThrowIfNull(destinationPath);
    ArgumentNullException.ThrowIfNull(journal);

    var key = ToObjectKey(destinationPath, nameof(destinationPath));
    // Unlike UploadAsync, the total is known from the start, because ResumableUploadSource always
    // exposes a Length.
    var reporter = new CumulativeProgressReporter(progress, source.Length);
    // These locals are captured by UploadPartAsync. Session, parts, lastPart and partProgress are
    // all assigned further down, before the first part is sent, so the local function must not run
    // any earlier.
    IReadOnlyList<UploadPart> parts = [];
    var lastPart = 0;
    // The null-forgiving value is only a placeholder. The real PartProgress is assigned once the
    // part plan is known.
    PartProgress partProgress = null!;
    // etags gathers one entry per part for the completion request. uploaded holds what the service
    // reported for a resumed session.
    var etags = new Dictionary<int, PartETag>();
    var uploaded = new Dictionary<int, PartETag>();
    S3UploadSession? session = null;

    // A part goes up as a live stream, so the SDK's progress callback reports movement inside the part.
    async Task UploadPartAsync(UploadPart part, CancellationToken token) {
      // The SDK rewinds a part it sends again, so the part is read into memory first.
      var partStream = await UploadSessionParts.ReadPartAsync(source, part, token).ConfigureAwait(false);
      // Disposes the in-memory copy of the part when the function exits, whether the send succeeds
      // or fails.
      await using var partStreamLease = partStream.ConfigureAwait(false);
      // IsLastPart is set for the part whose number equals the part count. The CRC32 algorithm
      // makes the service check each part and return a checksum, which is kept for the completion
      // request.
      var request = new UploadPartRequest {
        BucketName = session!.Bucket,
        Key = session.Key,
        UploadId = session.UploadId,
        PartNumber = part.Number,
        PartSize = part.Length,
        InputStream = partStream,
        IsLastPart = part.Number == lastPart,
        ChecksumAlgorithm = Amazon.S3.ChecksumAlgorithm.CRC32
      };
      // Reported as the byte offset within the part.
      request.StreamTransferProgress += (_, args) => partProgress.Sent(part.Number, args.TransferredBytes);

      try {
        var response = await client.UploadPartAsync(request, token).ConfigureAwait(false);
        // The ETag and CRC32 for this part replace any earlier entry with the same number,
        // including one carried over from the service's list.
        etags[part.Number] = new PartETag {
          PartNumber = part.Number,
          ETag = response.ETag,
          ChecksumCRC32 = response.ChecksumCRC32
        };
      } catch {
        // These bytes stop counting; the exception still ends the transfer.
        partProgress.Abandoned(part.Number);
        throw;
      }
      // A part counts as finished at its full planned length only after the service has accepted
      // it.
      partProgress.Finished(part.Number, part.Length);
    }

    try {
      // The journal holds the serialized session from an earlier call, or null. ReadS3 also gives
      // null for a state this provider cannot use, and either way a fresh upload starts.
      string? savedState = await journal.LoadAsync(cancellationToken).ConfigureAwait(false);
      session = savedState is null ? null : UploadSessionStates.ReadS3(savedState);

      // A journaled upload of a different source under this destination cannot be resumed.
      if (session is not null && (session.Bucket != config.Bucket || session.Key != key || !UploadSessionStates.IsForThisFile(session.Length, session.SourceVersion, source))) {
        // The stale upload is aborted and the journal cleared, even when cancellation has been
        // requested. This stops the service from keeping its parts and stops the next call from
        // finding the session again.
        await AbortQuietlyAsync(client, session).ConfigureAwait(false);
        await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
        session = null;
      }

      if (session is not null) {
        // The parts that actually arrived are asked of the service rather than remembered.
        try {
          // Paged to the end. Each entry keeps the part's size as reported by the service, and the
          // size test further down relies on it.
          uploaded = await ListUploadedPartsAsync(client, session, cancellationToken).ConfigureAwait(false);
        } catch (Exception exception) when (S3ProviderException.IsSessionGone(exception)) {
          // A session that no longer exists cannot be resumed and the journal must not keep it.
          bool complete = await IsAlreadyCompleteAsync(client, session, cancellationToken).ConfigureAwait(false);
          // The journal is cleared with CancellationToken.None, so a cancellation at this point
          // cannot leave a dead session recorded.
          await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
          // An object already present at the source's full length counts as this upload being
          // done. One way that happens: an earlier call completed the upload but failed while
          // clearing the journal.
          if (complete) {
            reporter.Report(session.Length);
            return TransferResult.Completed(session.Length);
          }
          // With no usable session, a fresh multipart upload is started below.
          session = null;
        }
      }

      if (session is null) {
        // Starts a multipart upload for the current bucket and key. Its UploadId ties together
        // every part sent afterwards.
        var response = await client.InitiateMultipartUploadAsync(new InitiateMultipartUploadRequest {
          BucketName = config.Bucket,
          Key = key
        }, cancellationToken).ConfigureAwait(false);

        // The part size is fixed when the session starts and stored in it, so a resumed run plans
        // the same parts even if the options change. A missing source version is stored as an
        // empty string.
        session = new S3UploadSession(S3UploadSession.KindName, config.Bucket, key, response.UploadId,
            _transferOptions.SessionPartSizeFor(source.Length), source.Length, source.Version ?? string.Empty);
        // Only a resumable source is written to the journal. For any other source, a failed run
        // leaves nothing to resume from.
        if (source.CanBeResumed) {
          await journal.SaveAsync(UploadSessionStates.Write(session), cancellationToken).ConfigureAwait(false);
        }
      }

      // The source length is split into numbered parts of session.PartSize. lastPart records how
      // many there are.
      parts = UploadSessionParts.Plan(source.Length, session.PartSize);
      lastPart = parts.Count;
      // The bytes of the parts the service already holds count as done from the start.
      partProgress = new PartProgress(reporter, parts.Where(part => uploaded.ContainsKey(part.Number)).Sum(part => part.Length));
      partProgress.Start();

      // Parts already on the service go into etags with the details the service returned, so they
      // appear in the completion request without being sent again.
      foreach (var part in parts.Where(part => uploaded.ContainsKey(part.Number))) {
        etags[part.Number] = uploaded[part.Number];
      }

      // A part the service holds is trusted only at the length this source gives it.
      foreach (var part in parts.Where(part => !(uploaded.TryGetValue(part.Number, out var etag) && etag is PartDetail detail
          ? detail.Size == part.Length
          : uploaded.ContainsKey(part.Number)))) {
        // Cancellation is checked between parts. Parts go up one at a time, in plan order.
        cancellationToken.ThrowIfCancellationRequested();
        // A failure here leaves the journal entry and the multipart upload on the service in
        // place. The catch below then returns a failure that the next call can resume from.
        await UploadPartAsync(part, cancellationToken).ConfigureAwait(false);
      }

      var completeRequest = new CompleteMultipartUploadRequest {
        BucketName = session.Bucket,
        Key = session.Key,
        UploadId = session.UploadId
      };
      // The parts are listed in ascending part-number order, which the completion request
      // requires.
      completeRequest.AddPartETags(etags.Values.OrderBy(etag => etag.PartNumber));
      // The object appears under the key only once this call succeeds. Until then, only the
      // uploaded parts exist.
      await client.CompleteMultipartUploadAsync(completeRequest, cancellationToken).ConfigureAwait(false);

      // Cleared with CancellationToken.None, so a late cancellation does not leave a finished
      // session in the journal.
      await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      // Failures are returned, not thrown, with the bytes counted so far. Only cancellation of
      // this operation's token escapes as an exception.
      return TransferResult.Failed(S3ErrorMapping.ToErrorReason(exception), DescribeUploadFailure(config, key, exception), reporter.BytesTransferred);
    }

    // The full source length is reported at completion, whatever the last part callback reported.
    reporter.Report(source.Length);
    return TransferResult.Completed(source.Length);
  }

  public async Task<Result> AbandonUploadSessionAsync(string sessionState, CancellationToken cancellationToken = default) {
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;
    // Only the client is needed, because the bucket and key come from the saved session and not
    // from the current connection.
    var client = RequireConnection().Client;

    // A state that ReadS3 cannot use is refused without contacting the service.
    var session = UploadSessionStates.ReadS3(sessionState);
    if (session is null) {
      return Result.Failure(ErrorReason.Unknown, "That upload session was not started by the S3 provider.");
    }

    try {
      await client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest {
        BucketName = session.Bucket,
        Key = session.Key,
        UploadId = session.UploadId
      }, cancellationToken).ConfigureAwait(false);
      return Result.Success();
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      // An upload that no longer exists is the outcome that was asked for, not a failure to abandon.
      return S3ErrorMapping.ToErrorReason(exception) == ErrorReason.NotFound
          ? Result.Success()
          : Result.Failure(S3ErrorMapping.ToErrorReason(exception), $"The unfinished upload of '{session.Key}' to bucket '{session.Bucket}' could not be " +
              $"cancelled: {exception.Message}");
    }
  }

  /// <summary>The parts the service has received for this upload, keyed by part number (paged to exhaustion).</summary>
  private static async Task<Dictionary<int, PartETag>> ListUploadedPartsAsync(IAmazonS3 client, S3UploadSession session, CancellationToken cancellationToken) {
    // Part numbers map to the service's detail records. A later entry with the same number
    // replaces an earlier one.
    var parts = new Dictionary<int, PartETag>();
    string? marker = null;
    while (true) {
      // The first request has no marker. Each later request continues after the marker from the
      // previous response.
      var response = await client.ListPartsAsync(new ListPartsRequest {
        BucketName = session.Bucket,
        Key = session.Key,
        UploadId = session.UploadId,
        PartNumberMarker = marker
      }, cancellationToken).ConfigureAwait(false);

      // A null Parts list counts as empty, and entries without a part number are skipped.
      foreach (var part in response.Parts ?? []) {
        if (part.PartNumber is { } number) {
          // The whole detail record, size included: that is what lets a committed part be checked
          // against the source before it is trusted.
          parts[number] = part;
        }
      }
      // Paging stops when the response is not truncated, or when it is truncated but gives no next
      // marker. In both cases the parts gathered so far are returned.
      if (response.IsTruncated.GetValueOrDefault() && response.NextPartNumberMarker is { } next) {
        // The marker is formatted with the invariant culture, so it is plain digits whatever the
        // current culture is.
        marker = next.ToString(CultureInfo.InvariantCulture);
        continue;
      }
      return parts;
    }
  }

  /// <summary>Whether the object the journaled session is about already exists at exactly its length.</summary>
  private static async Task<bool> IsAlreadyCompleteAsync(IAmazonS3 client, S3UploadSession session, CancellationToken cancellationToken) {
    try {
      var metadata = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest {
        BucketName = session.Bucket,
        Key = session.Key
      }, cancellationToken).ConfigureAwait(false);

      // Only length is compared. A missing content length gives null, which never equals the
      // session length, so an object of unknown size is not counted as complete.
      return ContentLengthOf(metadata) == session.Length;
    } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
      // Cancellation of this token still propagates. Every other error reads as not complete.
      throw;
    } catch (Exception) {
      // Unknown means not presumed complete.
      return false;
    }
  }

  /// <summary>
  /// Uses CancellationToken.None so the abort is attempted even after the calling operation was
  /// cancelled. All errors are swallowed.
  /// </summary>
  private static async Task AbortQuietlyAsync(IAmazonS3 client, S3UploadSession session) {
    try {
      await client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest {
        BucketName = session.Bucket,
        Key = session.Key,
        UploadId = session.UploadId
      }, CancellationToken.None).ConfigureAwait(false);
    } catch (Exception) {
      // An upload that could not be aborted is left for the bucket's own cleanup.
    }
  }

  public async Task<TransferResult> DownloadAsync(string sourcePath, Stream destination, long startOffset = 0, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default) {
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;
    var (client, config) = RequireConnection();
    ArgumentNullException.ThrowIfNull(sourcePath);
    ArgumentNullException.ThrowIfNull(destination);
    // A start offset of 0 downloads the whole object. A positive offset resumes from that byte.
    ArgumentOutOfRangeException.ThrowIfNegative(startOffset);

    var key = ToObjectKey(sourcePath, nameof(sourcePath));
    cancellationToken.ThrowIfCancellationRequested();

    // Declared outside the try so the catch can report partial bytes. It stays null if the failure
    // comes before a reporter exists.
    CumulativeProgressReporter? reporter = null;
    try {
      // A positive offset takes the ranged GET path. The reporter is published back through the
      // callback so the catch below can read its byte count.
      if (startOffset > 0) {
        return await DownloadRangeAsync(client, config, key, destination, startOffset, progress, r => reporter = r, cancellationToken).ConfigureAwait(false);
      }

      using var transferUtility = new TransferUtility(client, CreateTransferUtilityConfig());
      // The whole-object read goes through TransferUtility's open-stream call. The response is
      // disposed when the method ends.
      using var response = await transferUtility.OpenStreamWithResponseAsync(new TransferUtilityOpenStreamRequest {
        BucketName = config.Bucket,
        Key = key
      }, cancellationToken).ConfigureAwait(false);

      // The total comes from the Content-Length header, and is unknown when the header is missing
      // or negative.
      reporter = new CumulativeProgressReporter(progress, TotalBytesOf(response));
      long bytesWritten = await CopyWithProgressAsync(response.ResponseStream, destination, reporter, cancellationToken).ConfigureAwait(false);
      // The destination is flushed before completion is reported. The caller's stream is never
      // closed here.
      await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
      reporter.Report(bytesWritten);
      return TransferResult.Completed(bytesWritten);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      // Reports 0 bytes when the failure happened before any reporter was created.
      return TransferResult.Failed(S3ErrorMapping.ToErrorReason(exception), DescribeDownloadFailure(config, key, exception), reporter?.BytesTransferred ?? 0);
    }
  }

  /// <summary>Downloads an object from a byte offset to its end, for resuming an interrupted download.</summary>
  private async Task<TransferResult> DownloadRangeAsync(IAmazonS3 client, S3ProviderConfig config, string key, Stream destination, long startOffset, IProgress<TransferProgress>? progress, Action<CumulativeProgressReporter> publishReporter, CancellationToken cancellationToken) {
    // For example, an offset of 1,048,576 gives "bytes=1048576-": every byte from there to the
    // end. A 5,000,000-byte object then sends 3,951,424 bytes.
    var getRequest = new GetObjectRequest {
      BucketName = config.Bucket,
      Key = key,
      ByteRange = new ByteRange("bytes=" + startOffset.ToString(CultureInfo.InvariantCulture) + "-")
    };

    // The response is obtained before the try and disposed in the finally block, so it is released
    // whether or not the copy succeeds.
    GetObjectResponse response = await client.GetObjectAsync(getRequest, cancellationToken).ConfigureAwait(false);
    try {
      // The total is the length of the range, not of the object, so progress and bytesWritten both
      // count from the offset.
      var reporter = new CumulativeProgressReporter(progress, RangeLengthOf(response));
      publishReporter(reporter);

      long bytesWritten = await CopyWithProgressAsync(response.ResponseStream, destination, reporter, cancellationToken).ConfigureAwait(false);
      await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
      reporter.Report(bytesWritten);
      return TransferResult.Completed(bytesWritten);
    } finally {
      response.Dispose();
    }
  }

  public async Task<Result> DeleteAsync(string path, CancellationToken cancellationToken = default) {
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;
    var (client, config) = RequireConnection();
    ArgumentNullException.ThrowIfNull(path);

    var key = ToObjectKey(path, nameof(path));
    cancellationToken.ThrowIfCancellationRequested();

    try {
      // The object key is deleted first, then the folder marker key. A path that was only ever one
      // of the two still succeeds.
      await client.DeleteObjectAsync(new DeleteObjectRequest {
        BucketName = config.Bucket,
        Key = key
      }, cancellationToken).ConfigureAwait(false);
      // A folder made with New folder is its marker object "key/". S3 answers the delete of a key it does not hold
      // as a success, so both go.
      await client.DeleteObjectAsync(new DeleteObjectRequest {
        BucketName = config.Bucket,
        Key = key + '/'
      }, cancellationToken).ConfigureAwait(false);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      // Either delete can fail. If the first succeeded and the second failed, the object is
      // already gone while the marker remains.
      return Result.Failure(S3ErrorMapping.ToErrorReason(exception), DescribeDeleteFailure(config, key, exception));
    }
    return Result.Success();
  }

  public async Task<Result> MoveAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default) {
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;
    var (client, config) = RequireConnection();
    ArgumentNullException.ThrowIfNull(sourcePath);
    ArgumentNullException.ThrowIfNull(destinationPath);

    var sourceKey = ToObjectKey(sourcePath, nameof(sourcePath));
    var destinationKey = ToObjectKey(destinationPath, nameof(destinationPath));
    cancellationToken.ThrowIfCancellationRequested();

    // Keys that match after trimming are treated as a successful move without any request. For
    // example, "/a.txt" and "a.txt" are the same key.
    if (string.Equals(sourceKey, destinationKey, StringComparison.Ordinal)) {
      return Result.Success();
    }

    try {
      // The COPY directive keeps the source's metadata on the new object.
      await client.CopyObjectAsync(new CopyObjectRequest {
        SourceBucket = config.Bucket,
        SourceKey = sourceKey,
        DestinationBucket = config.Bucket,
        DestinationKey = destinationKey,
        MetadataDirective = S3MetadataDirective.COPY
      }, cancellationToken).ConfigureAwait(false);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      // A copy failure returns before anything is deleted, so the source is untouched.
      return Result.Failure(S3ErrorMapping.ToErrorReason(exception), DescribeMoveCopyFailure(config, sourceKey, destinationKey, exception));
    }

    // S3 has no rename: the source is removed only once the copy is complete.
    try {
      await client.DeleteObjectAsync(new DeleteObjectRequest {
        BucketName = config.Bucket,
        Key = sourceKey
      }, cancellationToken).ConfigureAwait(false);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      // A delete failure leaves both source and destination in place. DescribeMoveDeleteFailure
      // says so to the user.
      return Result.Failure(S3ErrorMapping.ToErrorReason(exception), DescribeMoveDeleteFailure(config, sourceKey, destinationKey, exception));
    }
    return Result.Success();
  }

  public async Task<CopyResult> CopyAsync(string sourcePath, string destinationPath, bool overwrite, CancellationToken cancellationToken = default) {
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;
    var (client, config) = RequireConnection();
    ArgumentNullException.ThrowIfNull(sourcePath);
    ArgumentNullException.ThrowIfNull(destinationPath);

    var sourceKey = ToObjectKey(sourcePath, nameof(sourcePath));
    var destinationKey = ToObjectKey(destinationPath, nameof(destinationPath));
    // Unlike MoveAsync, which succeeds silently for identical keys, copying onto the same key
    // throws ArgumentException.
    if (string.Equals(sourceKey, destinationKey, StringComparison.Ordinal)) {
      throw new ArgumentException("A file cannot be copied onto itself; choose a different destination.", nameof(destinationPath));
    }
    cancellationToken.ThrowIfCancellationRequested();

    // The source is read first: it gives the byte count, and it may have been deleted since it was listed.
    long? size;
    try {
      var metadata = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest {
        BucketName = config.Bucket,
        Key = sourceKey
      }, cancellationToken).ConfigureAwait(false);
      // Null when the service gives no usable length.
      size = ContentLengthOf(metadata);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      return CopyResult.Failed(S3ErrorMapping.ToErrorReason(exception), DescribeCopyFailure(config, sourceKey, destinationKey, exception));
    }

    // A single copy request is limited in size; a larger copy would need a multipart copy.
    if (size > MaximumSingleCopyBytes) {
      // A null size compares false with ">", so an object of unknown size skips this throw. The
      // limit here is thrown as NotSupportedException, not returned as a CopyResult.
      throw new NotSupportedException($"S3 copies at most {MaximumSingleCopyBytes} bytes in one request; this object is {size}.");
    }

    // Without overwrite, an existing destination is reported rather than replaced.
    if (!overwrite) {
      // A successful HEAD on the destination means it exists, and the copy stops with
      // DestinationExists.
      try {
        await client.GetObjectMetadataAsync(new GetObjectMetadataRequest {
          BucketName = config.Bucket,
          Key = destinationKey
        }, cancellationToken).ConfigureAwait(false);
        return CopyResult.DestinationExists();
      } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
        var reason = S3ErrorMapping.ToErrorReason(exception);
        // An absent destination is the expected case, not a failure.
        if (reason != ErrorReason.NotFound) {
          // Any error other than NotFound stops the copy. NotFound means the destination is free,
          // and the code falls through to the copy.
          return CopyResult.Failed(reason, DescribeCopyFailure(config, sourceKey, destinationKey, exception));
        }
      }
    }

    try {
      // With overwrite set, no existence check is made, and the copy replaces any object at the
      // destination.
      await client.CopyObjectAsync(new CopyObjectRequest {
        SourceBucket = config.Bucket,
        SourceKey = sourceKey,
        DestinationBucket = config.Bucket,
        DestinationKey = destinationKey,
        MetadataDirective = S3MetadataDirective.COPY
      }, cancellationToken).ConfigureAwait(false);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      return CopyResult.Failed(S3ErrorMapping.ToErrorReason(exception), DescribeCopyFailure(config, sourceKey, destinationKey, exception));
    }

    // The reported size is the one read before the copy, and is null when it was unknown.
    return CopyResult.Copied(true, size);
  }

  private static string DescribeCopyFailure(S3ProviderConfig config, string sourceKey, string destinationKey, Exception exception) {
    string endpoint = EndpointOf(config);
    // The wording is chosen by the same mapped reason the caller returned. Unrecognized reasons
    // append the exception message.
    return S3ErrorMapping.ToErrorReason(exception) switch {
      ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {endpoint} were rejected while copying " +
          $"'{sourceKey}' to '{destinationKey}'. Nothing was copied; reconnect and try again.",
      ErrorReason.PermissionDenied => $"Copying '{sourceKey}' to '{destinationKey}' in bucket '{config.Bucket}' was refused. " +
          "The credentials are valid but not allowed to read the source or write the destination. Nothing was copied.",
      ErrorReason.NotFound => $"'{sourceKey}' was not found in bucket '{config.Bucket}' at {endpoint}, so it could not " +
          "be copied. Either the object or the bucket itself is gone.",
      ErrorReason.NetworkFailure => $"Could not reach {endpoint} to copy '{sourceKey}' to '{destinationKey}' in bucket " +
          $"'{config.Bucket}'. Nothing was copied. Check the network connection, then try again.",
      _ => $"Copying '{sourceKey}' to '{destinationKey}' in bucket '{config.Bucket}' at {endpoint} " +
          $"failed, so nothing was copied: {exception.Message}",
    };
  }

  public async Task<FolderCreationResult> CreateFolderAsync(string path, CancellationToken cancellationToken = default) {
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;
    var (client, config) = RequireConnection();

    var key = FolderNames.NormalizeFolderPath(path, nameof(path));
    // For example, a folder path "docs/new" gets the marker key "docs/new/".
    var markerKey = key + '/';
    cancellationToken.ThrowIfCancellationRequested();

    // A marker object or any key under the prefix means the folder already exists.
    try {
      // One key is enough to prove the prefix is in use, so MaxKeys is 1. This also finds a folder
      // that exists only because files sit under it.
      var existing = await client.ListObjectsV2Async(new ListObjectsV2Request {
        BucketName = config.Bucket,
        Prefix = markerKey,
        MaxKeys = 1
      }, cancellationToken).ConfigureAwait(false);
      if ((existing.S3Objects?.Count ?? 0) > 0 || (existing.CommonPrefixes?.Count ?? 0) > 0) {
        return FolderCreationResult.AlreadyExists();
      }

      // Writes a zero-length object as the folder marker. AutoCloseStream lets the SDK dispose the
      // empty MemoryStream.
      await client.PutObjectAsync(new PutObjectRequest {
        BucketName = config.Bucket,
        Key = markerKey,
        InputStream = new MemoryStream([], false),
        AutoCloseStream = true
      }, cancellationToken).ConfigureAwait(false);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      // The existence check and the PUT share this catch, so a failure of either returns Failed
      // with the mapped reason.
      return FolderCreationResult.Failed(S3ErrorMapping.ToErrorReason(exception), DescribeCreateFolderFailure(config, key, exception));
    }
    return FolderCreationResult.Created();
  }

  private static string DescribeCreateFolderFailure(S3ProviderConfig config, string key, Exception exception) {
    string endpoint = EndpointOf(config);
    return S3ErrorMapping.ToErrorReason(exception) switch {
      ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {endpoint} were rejected while " +
          $"creating folder '{key}'. The session may have expired — reconnect and try again.",
      ErrorReason.PermissionDenied => $"Creating folder '{key}' in bucket '{config.Bucket}' was refused. The credentials are " +
          "valid but not allowed to write to this location.",
      ErrorReason.NotFound => $"Bucket '{config.Bucket}' was not found at {endpoint}, so folder '{key}' could not be created.",
      ErrorReason.NetworkFailure => $"Could not reach {endpoint} to create folder '{key}' in bucket '{config.Bucket}'. Check " +
          "the network connection, then try again.",
      _ => $"Creating folder '{key}' in bucket '{config.Bucket}' at {endpoint} failed: {exception.Message}",
    };
  }

  public async Task<StorageItemMetadata> GetMetadataAsync(string path, CancellationToken cancellationToken = default) {
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;
    var (client, config) = RequireConnection();
    ArgumentNullException.ThrowIfNull(path);

    var key = ToObjectKey(path, nameof(path));
    cancellationToken.ThrowIfCancellationRequested();

    GetObjectMetadataResponse response;
    try {
      // Any key is sent as is. A folder path has no object and ends in the not-found branch.
      response = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest {
        BucketName = config.Bucket,
        Key = key,
        // Asks the service to return the object's stored checksums.
        ChecksumMode = ChecksumMode.ENABLED
      }, cancellationToken).ConfigureAwait(false);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      // A missing object surfaces as FileNotFoundException; everything else stays a provider failure.
      ErrorReason reason = S3ErrorMapping.ToErrorReason(exception);
      // A not-found error surfaces as FileNotFoundException with the key as its file name. Other
      // reasons keep the mapped failure scope on an S3ProviderException.
      throw reason == ErrorReason.NotFound
        ? new FileNotFoundException(DescribeMetadataFailure(config, key, exception), key, exception)
        : new S3ProviderException(reason, DescribeMetadataFailure(config, key, exception), exception, S3ErrorMapping.ToFailureScope(exception));
    }

    // The kind is File, because only object keys reach this point. CreatedAt is left null, and a
    // blank content type becomes null.
    return new StorageItemMetadata(key, LastSegmentOf(key), StorageItemKind.File, ContentLengthOf(response), ToUtc(response.LastModified),
        CreatedAt: null, NullIfBlank(response.ContentType)) {
      ContentTag = StorageItem.NormalizeTag(response.ETag),
      Checksums = S3Checksums.From(response, config.ServiceUrl is null)
    };
  }

  public async Task<ShareLinkResult> CreateShareLinkAsync(string path, TimeSpan lifetime, CancellationToken cancellationToken = default) {
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;
    var (client, config) = RequireConnection();
    ArgumentNullException.ThrowIfNull(path);
    // The lifetime is validated before any request is made.
    Allalin.Core.ShareLinkLifetime.ThrowIfNotAllowed(lifetime);

    var key = ToObjectKey(path, nameof(path));
    cancellationToken.ThrowIfCancellationRequested();

    // The presigner signs without asking the service, so the object's existence is checked first.
    try {
      // A missing object, or one these credentials cannot read, fails here, before any URL is
      // signed.
      await client.GetObjectMetadataAsync(new GetObjectMetadataRequest {
        BucketName = config.Bucket,
        Key = key
      }, cancellationToken).ConfigureAwait(false);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      return ShareLinkResult.Failed(S3ErrorMapping.ToErrorReason(exception), DescribeShareLinkFailure(config, key, exception));
    }

    // The expiry is computed once and used both for signing and in the result, so the reported
    // expiry matches the signed one.
    var expiresAt = DateTimeOffset.UtcNow + lifetime;
    try {
      // A plain-HTTP endpoint gets a plain-HTTP link; anything else is signed for HTTPS.
      var url = await client.GetPreSignedURLAsync(new GetPreSignedUrlRequest {
        BucketName = config.Bucket,
        Key = key,
        Verb = HttpVerb.GET,
        Expires = expiresAt.UtcDateTime,
        Protocol = UsesPlainHttp(config) ? Protocol.HTTP : Protocol.HTTPS
      }).ConfigureAwait(false);
      // The signer's string is parsed as an absolute URI. A malformed string throws and lands in
      // the catch below.
      return ShareLinkResult.Created(new Uri(url, UriKind.Absolute), expiresAt);
    } catch (Exception exception) when (exception is not OperationCanceledException) {
      // Signing errors map to Unknown and name only the exception type. Any
      // OperationCanceledException passes through this catch unchanged.
      return ShareLinkResult.Failed(ErrorReason.Unknown,
          $"Allalin could not sign a share link for '{key}' in bucket '{config.Bucket}' " +
          $"({exception.GetType().Name}).");
    }
  }

  private static bool UsesPlainHttp(S3ProviderConfig config)
      => config.ServiceUrl is not null && config.ServiceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

  private static string DescribeShareLinkFailure(S3ProviderConfig config, string key, Exception exception) {
    string endpoint = EndpointOf(config);
    // The messages follow the mapped reason of the existence check in CreateShareLinkAsync.
    // Unknown reasons name the exception type only.
    return S3ErrorMapping.ToErrorReason(exception) switch {
      ErrorReason.NotFound => $"'{key}' is not in bucket '{config.Bucket}' at {endpoint}, so there is nothing to share.",
      // The presigner signs with what it holds — it never asks.
      ErrorReason.PermissionDenied => $"This connection's credentials may not read '{key}' in bucket '{config.Bucket}' at {endpoint}, " +
          "so a link signed with them would be refused. Grant s3:GetObject on it, or share it from a connection that can read it.",
      ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {endpoint} were rejected, so they cannot sign " +
          "a share link. Check the access key and secret key.",
      ErrorReason.NetworkFailure => $"Allalin could not reach {endpoint} to check '{key}' before sharing it. Check the network " +
          "connection, then try again.",
      _ => $"Allalin could not check '{key}' in bucket '{config.Bucket}' at {endpoint} before sharing it " +
          $"({exception.GetType().Name}).",
    };
  }

  public async Task<VersionHistoryResult> ListVersionsAsync(string path, CancellationToken cancellationToken = default) {
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;
    var (client, config) = RequireConnection();
    ArgumentNullException.ThrowIfNull(path);

    var key = ToObjectKey(path, nameof(path));
    cancellationToken.ThrowIfCancellationRequested();

    // This reads the bucket's own versioning state rather than inferring it from the versions found.
    VersioningState versioning = await ReadVersioningAsync(client, config, cancellationToken).ConfigureAwait(false);
    // Only Disabled returns early. Enabled, Suspended and Indeterminate all go on to list, so a
    // backend that fails the versioning query can still show versions.
    if (versioning == VersioningState.Disabled) {
      return VersionHistoryResult.Unavailable(
          $"Versioning has never been turned on for bucket '{config.Bucket}' at {EndpointOf(config)}, so " +
          $"no earlier version of '{key}' was kept. Turn on bucket versioning to keep earlier versions of " +
          "files from now on.");
    }

    var versions = new List<StorageItemVersion>();
    bool truncated = false;
    try {
      // The two markers resume the listing just after the last entry of the previous page.
      string? keyMarker = null, versionIdMarker = null;
      while (true) {
        // Listing by prefix also matches longer keys. Results come in key order, so "a.txt" and
        // its versions come before "a.txt.bak".
        var response = await client.ListVersionsAsync(new ListVersionsRequest {
          BucketName = config.Bucket,
          Prefix = key,
          KeyMarker = keyMarker,
          VersionIdMarker = versionIdMarker,
          MaxKeys = _maxKeysPerPage
        }, cancellationToken).ConfigureAwait(false);

        bool pastTheKey = false;
        foreach (var version in response.Versions ?? []) {
          // The prefix listing also returns other keys sharing it; those are not versions of `key`.
          if (!string.Equals(version.Key, key, StringComparison.Ordinal)) {
            // The first entry for a different key ends the search, and pastTheKey stops any
            // further paging.
            pastTheKey = true;
            break;
          }
          // Delete markers hold no content, so they are not offered as versions.
          if (version.IsDeleteMarker == true) {
            continue;
          }
          // At most 500 versions are kept. Reaching that count sets truncated and stops both this
          // page and further pages.
          if (versions.Count == 500) {
            truncated = true;
            pastTheKey = true;
            break;
          }
          // A null or empty VersionId becomes NullVersionId. A negative size becomes null. Only
          // IsLatest == true marks the current version.
          versions.Add(new StorageItemVersion(
              string.IsNullOrEmpty(version.VersionId) ? NullVersionId : version.VersionId!,
              ToUtc(version.LastModified),
              version.Size is >= 0 ? version.Size.Value : null,
              version.IsLatest == true) {
            ContentTag = StorageItem.NormalizeTag(version.ETag)
          });
        }

        // Paging continues only while the service reports truncation and the exact key has not yet
        // been passed.
        if (pastTheKey || response.IsTruncated != true) {
          break;
        }
        keyMarker = response.NextKeyMarker;
        versionIdMarker = response.NextVersionIdMarker;
      }
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      return VersionHistoryResult.Failed(S3ErrorMapping.ToErrorReason(exception), DescribeVersionHistoryFailure(config, key, exception));
    }

    // Having no versions means no object with this exact key had content in the listing, for
    // example only delete markers, and that is reported as NotFound.
    if (versions.Count == 0) {
      return VersionHistoryResult.Failed(ErrorReason.NotFound,
          $"'{key}' is not in bucket '{config.Bucket}' at {EndpointOf(config)}, so it has no versions to show.");
    }
    // The versioning state read earlier goes with the list, so Suspended or Indeterminate reach
    // the caller.
    return VersionHistoryResult.Listed(versioning, versions, truncated);
  }

  public async Task<Result> RestoreVersionAsync(string path, string versionId, CancellationToken cancellationToken = default) {
    using var operation = _lifetime.Begin(cancellationToken);
    cancellationToken = operation.Token;
    var (client, config) = RequireConnection();
    ArgumentNullException.ThrowIfNull(path);
    // A blank version id throws before any request is made.
    ArgumentException.ThrowIfNullOrWhiteSpace(versionId);

    var key = ToObjectKey(path, nameof(path));
    cancellationToken.ThrowIfCancellationRequested();

    // The version is read first, so a missing version and its size are known before anything changes.
    // Restoring copies the version over the object, so the replaced object stays in the history.
    long? size;
    try {
      // Reads the requested version itself. A missing version fails here, and the true flag
      // selects version-reading wording.
      var metadata = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest {
        BucketName = config.Bucket,
        Key = key,
        VersionId = versionId
      }, cancellationToken).ConfigureAwait(false);
      size = ContentLengthOf(metadata);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      return Result.Failure(S3ErrorMapping.ToErrorReason(exception), DescribeRestoreFailure(config, key, exception, true));
    }

    // A single copy request is limited in size; a larger version would need a multipart copy.
    if (size > MaximumSingleCopyBytes) {
      // Unlike CopyAsync, this limit is returned as a failure. A null size passes the check.
      return Result.Failure(ErrorReason.Unknown,
          $"This version of '{key}' is larger than the 5 GB S3 " +
          "copies in one request, so it cannot be restored in place. Download that version and upload it instead.");
    }

    try {
      // Copying the version onto its own key creates a new current version, so the version that
      // was current stays in the history.
      await client.CopyObjectAsync(new CopyObjectRequest {
        SourceBucket = config.Bucket,
        SourceKey = key,
        SourceVersionId = versionId,
        DestinationBucket = config.Bucket,
        DestinationKey = key,
        MetadataDirective = S3MetadataDirective.COPY
      }, cancellationToken).ConfigureAwait(false);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      // The false flag picks write-side wording. A NotFound here has no arm of its own and falls
      // to the general message.
      return Result.Failure(S3ErrorMapping.ToErrorReason(exception), DescribeRestoreFailure(config, key, exception, false));
    }

    return Result.Success();
  }

  /// <summary>The bucket's own answer about whether it versions objects.</summary>
  /// <remarks>
  /// A bucket that has never had versioning turned on reports no status, which reads as
  /// <see cref="VersioningState.Disabled"/>; a backend that does not implement the call answers with
  /// an error, which gives <see cref="VersioningState.Indeterminate"/>.
  /// </remarks>
  private static async Task<VersioningState> ReadVersioningAsync(IAmazonS3 client, S3ProviderConfig config, CancellationToken cancellationToken) {
    try {
      var response = await client.GetBucketVersioningAsync(new GetBucketVersioningRequest {
        BucketName = config.Bucket
      }, cancellationToken).ConfigureAwait(false);

      var status = response.VersioningConfig?.Status;
      if (status == VersionStatus.Enabled) {
        return VersioningState.Enabled;
      }
      // A null VersioningConfig or Status matches neither value and reads as Disabled.
      return status == VersionStatus.Suspended ? VersioningState.Suspended : VersioningState.Disabled;
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      // Any error other than cancellation of this token reads as Indeterminate, so
      // ListVersionsAsync still tries to list.
      return VersioningState.Indeterminate;
    }
  }

  private static string DescribeVersionHistoryFailure(S3ProviderConfig config, string key, Exception exception) {
    string endpoint = EndpointOf(config);
    // The final arm covers reasons not matched above and names only the exception type.
    return S3ErrorMapping.ToErrorReason(exception) switch {
      ErrorReason.PermissionDenied => $"This connection's credentials may not list the versions in bucket '{config.Bucket}' at {endpoint}. Grant s3:ListBucketVersions on the bucket to see earlier versions of '{key}'.",
      ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {endpoint} were rejected. Check the access key " +
          "and secret key.",
      ErrorReason.NotFound => $"Bucket '{config.Bucket}' was not found at {endpoint}, so '{key}' has no versions to show.",
      ErrorReason.NetworkFailure => $"Allalin could not reach {endpoint} to list the versions of '{key}'. Check the network " +
          "connection, then try again.",
      _ => $"Allalin could not list the versions of '{key}' in bucket '{config.Bucket}' at {endpoint}; " +
          $"the storage may not support object versioning ({exception.GetType().Name}).",
    };
  }

  /// <summary>
  /// The arms are tried in order, so a "when readingTheVersion" arm takes precedence over the plain
  /// arm for the same reason.
  /// </summary>
  private static string DescribeRestoreFailure(S3ProviderConfig config, string key, Exception exception, bool readingTheVersion) => S3ErrorMapping.ToErrorReason(exception) switch {
    // "That version is gone" and "the object is gone" both surface as NotFound and are told apart
    // by what was being read.
    ErrorReason.NotFound when readingTheVersion => $"That version of '{key}' is no longer kept in bucket '{config.Bucket}', so it cannot be restored.",
    ErrorReason.PermissionDenied when readingTheVersion => $"This connection's credentials may not read earlier versions of '{key}' in bucket " +
        $"'{config.Bucket}' at {EndpointOf(config)}, so nothing was changed. Grant s3:GetObjectVersion to restore it.",
    // Restore is a copy, which needs PutObject on the destination (the current object).
    ErrorReason.PermissionDenied => $"This connection's credentials may not write '{key}' in bucket '{config.Bucket}' at {EndpointOf(config)}, " +
        "so the version was not restored and nothing was changed. Grant s3:PutObject to restore it.",
    ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {EndpointOf(config)} were rejected. Check the access key " +
        "and secret key.",
    ErrorReason.NetworkFailure => $"Allalin could not reach {EndpointOf(config)} to restore '{key}'. Check the network connection, " +
        "then try again.",
    _ => $"Restoring a version of '{key}' in bucket '{config.Bucket}' at {EndpointOf(config)} failed " +
        $"({exception.GetType().Name}).",
  };

  /// <summary>The checksum algorithms the bucket returns for an object.</summary>
  public IReadOnlyCollection<Allalin.Core.ChecksumAlgorithm> ChecksumAlgorithms => S3Checksums.Algorithms;

  public bool SupportsCapability(CapabilityFlag capability) => Capabilities.Contains(capability);

  public bool IsDisposed => _lifetime.IsDisposed;

  /// <summary>
  /// The lifetime runs ResetSession as its cleanup, disposing the client and clearing the session
  /// state.
  /// </summary>
  public ValueTask DisposeAsync() => new(_lifetime.DisposeAsync(ResetSession));

  /// <summary>
  /// The synchronous path uses the same ResetSession cleanup as DisposeAsync.
  /// </summary>
  public void Dispose() => _lifetime.Dispose(ResetSession);

  /// <summary>
  /// The disposed check comes before the connection check, so a disposed provider reports disposal
  /// even if it was never connected.
  /// </summary>
  private (IAmazonS3 Client, S3ProviderConfig Config) RequireConnection() {
    _lifetime.ThrowIfDisposed();
    // Both the client and Config must be set. ConnectAsync sets them together only after
    // HeadBucket succeeds.
    if (_client is null || Config is null) {
      throw new InvalidOperationException("ConnectAsync must be called before any other operation on S3Provider.");
    }
    return (_client, Config);
  }

  /// <summary>
  /// Shared by ConnectAsync and disposal. After this, RequireConnection refuses every operation
  /// until a new connect succeeds.
  /// </summary>
  private void ResetSession() {
    _client?.Dispose();
    _client = null;
    _session = null;
    Config = null;
  }

  private static string DescribeConnectFailure(S3ProviderConfig config, Exception exception) {
    string endpoint = EndpointOf(config);
    return S3ErrorMapping.ToErrorReason(exception) switch {
      ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {endpoint} were rejected. " +
          "Check the access key and secret key, and that the machine clock is correct.",
      ErrorReason.PermissionDenied => $"Access to bucket '{config.Bucket}' at {endpoint} was refused. Either the " +
          "credentials are wrong, or they are valid but not allowed to access this bucket.",
      ErrorReason.NotFound => $"Bucket '{config.Bucket}' was not found at {endpoint}. Check the bucket name and " +
          "the region.",
      ErrorReason.NetworkFailure => $"Could not reach {endpoint} to verify bucket '{config.Bucket}'. Check the network " +
          "connection and the endpoint address, then try again.",
      _ => $"Connecting to bucket '{config.Bucket}' at {endpoint} failed: {exception.Message}",
    };
  }

  /// <summary>The key prefix for a folder path: trimmed of slashes and ending in one, or <see langword="null"/> for the bucket root.</summary>
  private static string? ToKeyPrefix(string path) {
    string trimmed = path.Trim('/');
    // For example, "/a/b/" gives "a/b/" and "///" gives null.
    return trimmed.Length == 0 ? null : trimmed + '/';
  }

  private static void RequireSourceIsAtItsStart(Stream source) {
    // The SDK takes the request length from Stream.Length and then reads from Stream.Position: a
    // stream that has already been read once would upload its remainder as though it were the whole file.
    if (source.CanSeek && source.Position != 0) {
      // For example, a stream at position 4096 of 10000 is refused instead of uploading only 5,904
      // bytes under the full key.
      throw new ArgumentException(
          $"An upload source must be positioned at its start, but this one is at {source.Position} " +
          $"of {source.Length}. The AWS SDK sizes the request from Stream.Length while reading from " +
          "Stream.Position, so a partly-consumed stream would upload a truncated object. Pass a stream whose Length is the payload.",
          nameof(source));
    }
  }

  private static string ToObjectKey(string path, string parameterName) {
    string trimmed = path.Trim('/');
    // Only leading and trailing slashes are removed. Inner doubled slashes stay, so "a//b" keeps
    // both.
    return trimmed.Length == 0
        ? throw new ArgumentException("An S3 object key is required, but the path names the bucket root rather than an object.", parameterName)
        : trimmed;
  }

  /// <summary>
  /// Sets the size at which TransferUtility switches from a single request to a multipart upload.
  /// </summary>
  private TransferUtilityConfig CreateTransferUtilityConfig()
      => new() { MinSizeBeforePartUpload = _transferOptions.MultipartThresholdBytes };

  private static long? TotalBytesOf(TransferUtilityOpenStreamResponse response) {
    long? length = response.Headers?.ContentLength;
    // A missing or negative Content-Length gives null, meaning the total is unknown.
    return length is >= 0 ? length.Value : null;
  }

  /// <summary>
  /// The length of the ranged response is the remainder from the offset. A negative value means
  /// unknown.
  /// </summary>
  private static long? RangeLengthOf(GetObjectResponse response) => response.ContentLength < 0 ? null : response.ContentLength;

  private async Task<long> CopyWithProgressAsync(Stream source, Stream destination, CumulativeProgressReporter reporter, CancellationToken cancellationToken) {
    // Rent can return a larger array than asked for, so every read below is limited to
    // DownloadBufferBytes.
    var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(_transferOptions.DownloadBufferBytes);
    try {
      long bytesWritten = 0;
      while (true) {
        cancellationToken.ThrowIfCancellationRequested();
        int read = await source.ReadAsync(buffer.AsMemory(0, _transferOptions.DownloadBufferBytes), cancellationToken).ConfigureAwait(false);
        // A read of 0 bytes is the end of the source stream.
        if (read == 0) {
          break;
        }
        await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        bytesWritten += read;
        // Reports the running total after each write. For example, three reads of 81,920, 81,920
        // and 4,000 bytes report 81,920, 163,840 and 167,840.
        reporter.Report(bytesWritten);
      }
      return bytesWritten;
    } finally {
      // The buffer goes back to the shared pool even when a read, a write or a cancellation
      // throws.
      System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
    }
  }

  private static string DescribeUploadFailure(S3ProviderConfig config, string key, Exception exception) {
    string endpoint = EndpointOf(config);
    // The arms follow the reason already mapped for the returned result. Unknown reasons append
    // the exception message.
    return S3ErrorMapping.ToErrorReason(exception) switch {
      ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {endpoint} were rejected while " +
          $"uploading '{key}'. The session may have expired — reconnect and try again.",
      ErrorReason.PermissionDenied => $"Uploading '{key}' to bucket '{config.Bucket}' was refused. The credentials are valid " +
          "but not allowed to write to this location.",
      ErrorReason.NotFound => $"Bucket '{config.Bucket}' was not found at {endpoint}, so '{key}' could not be " +
          "uploaded. It may have been deleted since this connection was established.",
      ErrorReason.NetworkFailure => $"Could not reach {endpoint} to upload '{key}' to bucket '{config.Bucket}'. Check the " +
          "network connection, then retry the transfer.",
      _ => $"Uploading '{key}' to bucket '{config.Bucket}' at {endpoint} failed: {exception.Message}",
    };
  }

  private static string DescribeDownloadFailure(S3ProviderConfig config, string key, Exception exception) {
    string endpoint = EndpointOf(config);
    // Picks the download message from the same mapped reason as the failed result.
    return S3ErrorMapping.ToErrorReason(exception) switch {
      ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {endpoint} were rejected while " +
          $"downloading '{key}'. The session may have expired — reconnect and try again.",
      ErrorReason.PermissionDenied => $"Downloading '{key}' from bucket '{config.Bucket}' was refused. The credentials are " +
          "valid but not allowed to read this location.",
      ErrorReason.NotFound => $"'{key}' was not found in bucket '{config.Bucket}' at {endpoint}. Either the object " +
          "or the bucket itself is gone.",
      ErrorReason.NetworkFailure => $"Could not reach {endpoint} to download '{key}' from bucket '{config.Bucket}'. Check " +
          "the network connection, then retry the transfer.",
      _ => $"Downloading '{key}' from bucket '{config.Bucket}' at {endpoint} failed: {exception.Message}",
    };
  }

  /// <summary>
  /// A custom ServiceUrl is shown as given. Without one, the endpoint is named by region.
  /// </summary>
  private static string EndpointOf(S3ProviderConfig config) => config.ServiceUrl ?? $"Amazon S3 ({config.Region})";

  private static long? ContentLengthOf(GetObjectMetadataResponse response) {
    long? length = response.Headers?.ContentLength;
    // A missing or negative length gives null, which callers treat as an unknown size.
    return length is >= 0 ? length.Value : null;
  }

  private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

  private static string DescribeDeleteFailure(S3ProviderConfig config, string key, Exception exception) {
    string endpoint = EndpointOf(config);
    // Picks the delete message from the mapped reason. The not-found wording refers to the bucket.
    return S3ErrorMapping.ToErrorReason(exception) switch {
      ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {endpoint} were rejected while " +
          $"deleting '{key}'. The session may have expired — reconnect and try again.",
      ErrorReason.PermissionDenied => $"Deleting '{key}' from bucket '{config.Bucket}' was refused. The credentials are valid " +
          "but not allowed to delete from this location.",
      ErrorReason.NotFound => $"Bucket '{config.Bucket}' was not found at {endpoint}, so '{key}' could not be " +
          "deleted. It may have been deleted since this connection was established.",
      ErrorReason.NetworkFailure => $"Could not reach {endpoint} to delete '{key}' from bucket '{config.Bucket}'. Check the " +
          "network connection, then try again.",
      _ => $"Deleting '{key}' from bucket '{config.Bucket}' at {endpoint} failed: {exception.Message}",
    };
  }

  private static string DescribeMoveCopyFailure(S3ProviderConfig config, string sourceKey, string destinationKey, Exception exception) {
    string endpoint = EndpointOf(config);
    // Used only for the copy step of a move, so every message says that nothing was moved.
    return S3ErrorMapping.ToErrorReason(exception) switch {
      ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {endpoint} were rejected while copying " +
          $"'{sourceKey}' to '{destinationKey}'. Nothing was moved — reconnect and try again.",
      ErrorReason.PermissionDenied => $"Copying '{sourceKey}' to '{destinationKey}' in bucket '{config.Bucket}' was refused. " +
          "The credentials are valid but not allowed to read the source or write the destination. Nothing was moved.",
      ErrorReason.NotFound => $"'{sourceKey}' was not found in bucket '{config.Bucket}' at {endpoint}, so it could not " +
          "be moved. Either the object or the bucket itself is gone.",
      ErrorReason.NetworkFailure => $"Could not reach {endpoint} to copy '{sourceKey}' to '{destinationKey}' in bucket " +
          $"'{config.Bucket}'. Nothing was moved. Check the network connection, then try again.",
      _ => $"Copying '{sourceKey}' to '{destinationKey}' in bucket '{config.Bucket}' at {endpoint} " +
          $"failed, so nothing was moved: {exception.Message}",
    };
  }

  private static string DescribeMoveDeleteFailure(S3ProviderConfig config, string sourceKey, string destinationKey, Exception exception) {
    string endpoint = EndpointOf(config);
    // Appended to every arm, because at this point the destination copy is complete and only the
    // delete of the source failed.
    string remainder = $"'{destinationKey}' now holds a complete copy, but '{sourceKey}' is still there, so the " +
        "move finished half-done. Delete the original once the cause is fixed.";
    return S3ErrorMapping.ToErrorReason(exception) switch {
      ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {endpoint} were rejected while removing " +
          $"'{sourceKey}' after the copy succeeded. {remainder}",
      ErrorReason.PermissionDenied => $"Removing '{sourceKey}' from bucket '{config.Bucket}' after the copy succeeded was " +
          $"refused. The credentials are valid but not allowed to delete from this location. {remainder}",
      ErrorReason.NotFound => $"Bucket '{config.Bucket}' was not found at {endpoint} while removing '{sourceKey}' after " +
          $"the copy succeeded. {remainder}",
      ErrorReason.NetworkFailure => $"Could not reach {endpoint} to remove '{sourceKey}' from bucket '{config.Bucket}' after " +
          $"the copy succeeded. {remainder}",
      _ => $"Removing '{sourceKey}' from bucket '{config.Bucket}' at {endpoint} after the copy " +
          $"succeeded failed: {exception.Message} {remainder}",
    };
  }

  private static string DescribeMetadataFailure(S3ProviderConfig config, string key, Exception exception) {
    string endpoint = EndpointOf(config);
    // The permission wording covers both a denied read and a missing object when listing is not
    // allowed.
    return S3ErrorMapping.ToErrorReason(exception) switch {
      ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {endpoint} were rejected while reading " +
          $"the details of '{key}'. The session may have expired — reconnect and try again.",
      ErrorReason.PermissionDenied => $"Reading the details of '{key}' in bucket '{config.Bucket}' was refused. Either the " +
          "credentials are not allowed to read this location, or the object does not exist and the credentials are not allowed to list the bucket.",
      ErrorReason.NotFound => $"'{key}' was not found in bucket '{config.Bucket}' at {endpoint}. Either the object or " +
          "the bucket itself is gone. Note that an S3 folder is a key prefix rather than an object, so a folder path has no details to read.",
      ErrorReason.NetworkFailure => $"Could not reach {endpoint} to read the details of '{key}' in bucket " +
          $"'{config.Bucket}'. Check the network connection, then try again.",
      _ => $"Reading the details of '{key}' in bucket '{config.Bucket}' at {endpoint} failed: {exception.Message}",
    };
  }

  private async Task<ListObjectsV2Response> FetchPageAsync(IAmazonS3 client, S3ProviderConfig config, string? prefix, string? continuationToken, CancellationToken cancellationToken) {
    // The "/" delimiter makes the service return subfolders as CommonPrefixes, with only direct
    // children as objects.
    var request = new ListObjectsV2Request { BucketName = config.Bucket, Prefix = prefix, Delimiter = "/", ContinuationToken = continuationToken };
    // MaxKeys is sent only when a page size was configured.
    if (_maxKeysPerPage is { } maxKeys) {
      request.MaxKeys = maxKeys;
    }

    try {
      return await client.ListObjectsV2Async(request, cancellationToken).ConfigureAwait(false);
    } catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
      // Errors are rethrown as S3ProviderException with the mapped reason and scope. Cancellation
      // of this token passes through unchanged.
      throw new S3ProviderException(S3ErrorMapping.ToErrorReason(exception), DescribeListFailure(config, prefix, exception), exception, S3ErrorMapping.ToFailureScope(exception));
    }
  }

  /// <summary>The continuation token for the next page, or <see langword="null"/> when this was the last page.</summary>
  /// <remarks>
  /// A service that reports the listing as truncated but offers no token to continue from has more in
  /// the folder that cannot be reached, so that is a failure rather than the end of the folder.
  /// </remarks>
  private static string? NextContinuationTokenOf(ListObjectsV2Response page, S3ProviderConfig config, string? prefix) {
    // A null IsTruncated counts as the last page.
    if (page.IsTruncated != true) {
      return null;
    }
    if (string.IsNullOrEmpty(page.NextContinuationToken)) {
      throw new S3ProviderException(ErrorReason.Unknown,
          $"Listing '{DescribeFolder(prefix)}' in bucket '{config.Bucket}' returned a truncated " +
          "page with no continuation token, so the rest of the folder cannot be read. The endpoint is not behaving like S3.");
    }
    return page.NextContinuationToken;
  }

  private static StorageItem? ToFolder(string commonPrefix) {
    string trimmed = commonPrefix.TrimEnd('/');
    // For example, "a/b/" gives a folder keyed "a/b" and named "b". A prefix of only slashes gives
    // null.
    return trimmed.Length == 0 ? null : StorageItem.CreateFolder(trimmed, LastSegmentOf(trimmed));
  }

  private static StorageItem? ToFile(S3Object s3Object, string? prefix) {
    string? key = s3Object.Key;
    // A key equal to the prefix is the listed folder's own marker object, so it is not shown as a
    // file inside itself.
    if (string.IsNullOrEmpty(key) || string.Equals(key, prefix, StringComparison.Ordinal)) {
      return null;
    }
    string name = LastSegmentOf(key);
    // A key ending in "/" has an empty last segment and is skipped. Other files carry their size,
    // modification time and ETag.
    return name.Length == 0 ? null : StorageItem.CreateFile(key, name, s3Object.Size, ToUtc(s3Object.LastModified)).WithContentTag(s3Object.ETag);
  }

  private static string LastSegmentOf(string path) {
    int separator = path.LastIndexOf('/');
    // For example, "a/b/c.txt" gives "c.txt", "a" gives "a", and "a/" gives an empty string.
    return separator < 0 ? path : path[(separator + 1)..];
  }

  /// <summary>
  /// An Unspecified time is taken as already UTC. A Local or Utc time is converted to UTC. Null
  /// stays null.
  /// </summary>
  private static DateTimeOffset? ToUtc(DateTime? value) => value is not { } instant
      ? null
      : instant.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(instant, TimeSpan.Zero) : new DateTimeOffset(instant).ToUniversalTime();

  private static string DescribeListFailure(S3ProviderConfig config, string? prefix, Exception exception) {
    string endpoint = EndpointOf(config);
    string location = DescribeFolder(prefix);
    // The location is the folder path, or "the bucket root" when there is no prefix.
    return S3ErrorMapping.ToErrorReason(exception) switch {
      ErrorReason.AuthFailure => $"The credentials for bucket '{config.Bucket}' at {endpoint} were rejected while " +
          $"listing '{location}'. The session may have expired — reconnect and try again.",
      ErrorReason.PermissionDenied => $"Listing '{location}' in bucket '{config.Bucket}' was refused. The credentials are " +
          "valid but not allowed to list this bucket.",
      ErrorReason.NotFound => $"Bucket '{config.Bucket}' was not found at {endpoint}. It may have been deleted " +
          "since this connection was established.",
      ErrorReason.NetworkFailure => $"Could not reach {endpoint} to list '{location}' in bucket '{config.Bucket}'. Check " +
          "the network connection, then try again.",
      _ => $"Listing '{location}' in bucket '{config.Bucket}' at {endpoint} failed: {exception.Message}",
    };
  }

  /// <summary>
  /// For example, "docs/new/" shows as "docs/new", and a null or empty prefix shows as the bucket
  /// root.
  /// </summary>
  private static string DescribeFolder(string? prefix) => string.IsNullOrEmpty(prefix) ? "the bucket root" : prefix.TrimEnd('/');
}
