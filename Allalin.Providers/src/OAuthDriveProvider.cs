using System.Globalization;
using System.Net;
using System.Text.Json;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// The shared machinery for providers that sign their users in with OAuth: connecting and verifying the account, uploading (also in resumable sessions), downloading with resume, deleting, moving, creating folders and reading item details, and turning a service's refusals into this library's failure reasons.
/// </summary>
/// <remarks>
/// A derived provider supplies its name, its settings and the service-specific requests.
/// </remarks>
public abstract partial class OAuthDriveProvider : ICloudProvider, IResumableUploadProvider, ICredentialRefreshingProvider
{
	/// <summary>
	/// Shared by every instance; each provider reports the same four abilities.
	/// </summary>
	private static readonly HashSet<CapabilityFlag> Capabilities = new()
	{
		CapabilityFlag.ResumableUpload,
		CapabilityFlag.ResumableUploadSession,
		CapabilityFlag.ResumableDownload,
		CapabilityFlag.ServerSideMove,
		CapabilityFlag.Folders,
	};

	/// <summary>
	/// Initializes a provider.
	/// </summary>
	/// <param name="providerType">The provider type this instance was registered under.</param>
	/// <param name="service">What the service is called, where its endpoints live and how it asks.</param>
	/// <param name="handler">Optional. <see langword="null"/> in production; a substitute handler otherwise.</param>
	/// <param name="timeProvider">Optional. The clock to use; <see cref="TimeProvider.System"/> when unstated.</param>
	/// <param name="pageSize">The page size a request names, or <see langword="null"/> to let the service decide.</param>
	/// <param name="uploadChunkBytes">The most one upload request sends.</param>
	/// <param name="timeouts">How long a request may take and how often a listing may be asked again; <see cref="OAuthTimeouts.Default"/> when unstated.</param>
	/// <exception cref="ArgumentNullException"><paramref name="service"/> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="uploadChunkBytes"/> is not positive, or <paramref name="pageSize"/> is not <see langword="null"/> and not positive.</exception>
	protected OAuthDriveProvider(ProviderType providerType, OAuthServiceDefinition service, HttpMessageHandler? handler, TimeProvider? timeProvider, int? pageSize, int uploadChunkBytes, OAuthTimeouts? timeouts = null)
	{
		ArgumentNullException.ThrowIfNull(service);
		if (pageSize is { } page && page <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(pageSize), pageSize, "A page size must be positive.");
		}

		if (uploadChunkBytes <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(uploadChunkBytes), uploadChunkBytes, "An upload chunk must hold at least one byte.");
		}

		ProviderType = providerType;
		Service = service;
		PageSize = pageSize;
		UploadChunkBytes = uploadChunkBytes;
		_time = timeProvider ?? TimeProvider.System;
		Timeouts = timeouts ?? OAuthTimeouts.Default;
		// The client's own timeout is turned off so only the handler's per-request timeouts apply.
		_http = new(handler is null
			// Production: the timeout handler owns its own connection pool.
			? new OAuthTimeoutHandler(Timeouts, new SocketsHttpHandler { ConnectTimeout = Timeouts.Connect }, ownsInner: true)
			// A supplied handler is used as is and left to its owner.
			: new OAuthTimeoutHandler(Timeouts, handler, ownsInner: false))
		{
			// Timeouts are applied by the timeout handler.
			Timeout = Timeout.InfiniteTimeSpan,
		};
	}

	private readonly ProviderLifetime _lifetime = new($"{nameof(OAuthDriveProvider)}");

	/// <summary>
	/// Gets the service's name in a sentence, for a message about it.
	/// </summary>
	public string ServiceName => Service.Name;

	internal OAuthSession Session => _session ?? throw new InvalidOperationException($"{GetType().Name}.{nameof(ConnectAsync)} must succeed before any other operation.");
	internal OAuthTokenSet? CurrentTokens => _session?.Tokens;

	/// <summary>
	/// Reports every set of tokens a refresh issues to <paramref name="persist"/>.
	/// </summary>
	/// <remarks>
	/// May be set before the provider is signed in; a later sign-in passes it on to its session.
	/// </remarks>
	public void PersistRefreshedCredentialsWith(Func<IReadOnlyDictionary<string, string>, CancellationToken, Task> persist)
	{
		ArgumentNullException.ThrowIfNull(persist);
		_persist = persist;
		if (_session is not null)
		{
			_session.Persist = persist;
		}
	}

	/// <summary>
	/// Signs in with <paramref name="credentials"/>, verifies the account and keeps that session until the provider is disposed or connected again.
	/// </summary>
	/// <exception cref="CloudDriveProviderException">
	/// The sign-in or the account check failed. Its <see cref="CloudDriveProviderException.Reason"/> reports the cause.
	/// </exception>
	public async Task<ProviderSession> ConnectAsync(ProviderCredentials credentials, CancellationToken cancellationToken = default)
	{
		using var operation = _lifetime.Begin(cancellationToken);
		// From here on the token also ends when the provider is disposed.
		cancellationToken = operation.Token;
		ArgumentNullException.ThrowIfNull(credentials);
		_lifetime.ThrowIfDisposed();
		cancellationToken.ThrowIfCancellationRequested();

		// The settings are read before the previous session is dropped, so invalid settings leave it in place.
		var config = OAuthDriveConfig.FromCredentials(credentials, ProviderType);

		// The old session is dropped before the new account check, so a failed sign-in leaves the
		// provider disconnected rather than on stale tokens.
		_session = null;
		_providerSession = null;
		OnDisconnected();

		var session = new OAuthSession(_http, Service, config, _time) { Persist = _persist };
		// The account is checked before the session is kept.
		try
		{
			await VerifyAccountAsync(session, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception caught) when (!IsCallersCancellation(caught, cancellationToken))
		{
			throw Fail("sign in to", string.Empty, caught);
		}

		// Only a verified session is kept; until this line Session throws for every other
		// operation.
		_session = session;
		_providerSession = ProviderSession.Create(credentials.ConnectionId, credentials.ProviderType, credentials.RootPath, _time);
		return _providerSession;
	}

	/// <summary>
	/// Lists the immediate children of <paramref name="path"/>.
	/// </summary>
	/// <exception cref="InvalidOperationException"><see cref="ConnectAsync"/> has not succeeded yet.</exception>
	public IAsyncEnumerable<StorageItem> ListAsync(string path, CancellationToken cancellationToken = default)
	{
		// Track ties the enumeration to the provider's lifetime, so disposal also ends a listing
		// in progress.
		return _lifetime.Track(token => ListItemsAsync(path, token), cancellationToken);
	}

	/// <inheritdoc />
	public async Task<TransferResult> UploadAsync(Stream source, string destinationPath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
	{
		using var operation = _lifetime.Begin(cancellationToken);
		cancellationToken = operation.Token;
		var session = Session;
		ArgumentNullException.ThrowIfNull(source);
		var path = RequireItemPath(destinationPath, nameof(destinationPath));

		CumulativeProgressReporter reporter = new(progress, RemainingLengthOf(source));
		try
		{
			var sent = await UploadCoreAsync(session, source, path, reporter, cancellationToken).ConfigureAwait(false);
			reporter.Report(sent);
			return TransferResult.Completed(sent);
		}
		catch (Exception caught) when (!IsCallersCancellation(caught, cancellationToken))
		{
			var failure = Classify(caught);
			// A precondition failure here comes from a 416 range refusal; outside a resumed
			// session it carries no meaning for the caller, so it is reported as unknown.
			if (failure.Reason == ErrorReason.RangeNotSatisfiable)
			{
				failure = failure with { Reason = ErrorReason.Unknown };
			}

			return TransferResult.Failed(failure.Reason, Describe("upload", path, failure), reporter.BytesTransferred);
		}
	}

	/// <summary>
	/// Uploads <paramref name="source"/> in a resumable session recorded in <paramref name="journal"/>, resuming a recorded session for the same file.
	/// </summary>
	public async Task<TransferResult> UploadInSessionAsync(ResumableUploadSource source, string destinationPath, IUploadSessionJournal journal, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
	{
		using var operation = _lifetime.Begin(cancellationToken);
		cancellationToken = operation.Token;
		var session = Session;
		ArgumentNullException.ThrowIfNull(source);
		ArgumentNullException.ThrowIfNull(journal);
		var path = RequireItemPath(destinationPath, nameof(destinationPath));
		cancellationToken.ThrowIfCancellationRequested();

		var stored = ReadSession(await journal.LoadAsync(cancellationToken).ConfigureAwait(false));
		// A recorded session is reused only for the same path, length and source version; any
		// mismatch abandons it first, since resuming would splice bytes of a different file.
		if (stored is not null && (!string.Equals(stored.Path, path, StringComparison.Ordinal) || !UploadSessionStates.IsForThisFile(stored.Length, stored.SourceVersion, source)))
		{
			// Not this file any more: holding on would leave a session open against an upload that can no longer happen.
			await AbandonQuietlyAsync(session, stored).ConfigureAwait(false);
			// Clearing uses no token so a cancellation cannot leave a journal pointing at a
			// session that was just abandoned.
			await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
			stored = null;
		}

		// A source of exactly one chunk or less goes through a single plain upload; a session is
		// only opened when at least two requests are needed.
		if (source.Length <= UploadChunkBytes)
		{
			// Too small for a session, so there is no session to resume.
			if (stored is not null)
			{
				await AbandonQuietlyAsync(session, stored).ConfigureAwait(false);
				await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
			}

			var body = await source.OpenRangeAsync(0, source.Length, cancellationToken).ConfigureAwait(false);
			await using (body.ConfigureAwait(false))
			{
				return await UploadAsync(body, path, progress, cancellationToken).ConfigureAwait(false);
			}
		}

		CumulativeProgressReporter reporter = new(progress, source.Length);
		try
		{
			var sent = await UploadInSessionCoreAsync(session, source, path, stored, journal, reporter, cancellationToken).ConfigureAwait(false);
			// The journal is cleared only after the whole upload succeeded; on any failure it is
			// kept so a later call can resume.
			await journal.ClearAsync(CancellationToken.None).ConfigureAwait(false);
			reporter.Report(sent);
			return TransferResult.Completed(sent);
		}
		catch (DriveRefusalException refusal)
		{
			return TransferResult.Failed(refusal.Reason, refusal.Message, reporter.BytesTransferred);
		}
		catch (Exception caught) when (!IsCallersCancellation(caught, cancellationToken))
		{
			var failure = Classify(caught);
			// Same mapping as the plain upload: a range refusal left over after the session
			// handling is reported as unknown rather than as a precondition failure.
			if (failure.Reason == ErrorReason.RangeNotSatisfiable)
			{
				failure = failure with { Reason = ErrorReason.Unknown };
			}

			return TransferResult.Failed(failure.Reason, Describe("upload", path, failure), reporter.BytesTransferred);
		}
	}

	/// <summary>Whether a recorded session handle has a shape this provider can use.</summary>
	internal virtual bool IsUsableHandle(string handle) => true;

	internal DriveUploadSession? ReadSession(string? state)
	{
		var stored = UploadSessionStates.ReadDrive(state, UploadSessionKind);
		return stored is null || !IsUsableHandle(stored.Handle) ? null : stored;
	}

	internal async Task AbandonQuietlyAsync(OAuthSession session, DriveUploadSession stored)
	{
		try
		{
			await AbandonSessionCoreAsync(session, stored, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception)
		{
			// Best effort: a session that cannot be cancelled is left to expire.
		}
	}

	/// <summary>
	/// A handle counts as a URL only when absolute and using HTTPS.
	/// </summary>
	internal static bool IsHttpsUrl(string handle) => Uri.TryCreate(handle, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

	internal string SessionExpiredText(string path) => $"{ServiceName}'s upload session for '{path}' expired before it finished, so the upload will start over.";

	/// <summary>Cancels the unfinished upload at <paramref name="sessionState"/>, calling a session that is already gone a success.</summary>
	public async Task<Result> AbandonUploadSessionAsync(string? sessionState, CancellationToken cancellationToken = default)
	{
		using var operation = _lifetime.Begin(cancellationToken);
		cancellationToken = operation.Token;
		var session = Session;
		var stored = ReadSession(sessionState);
		if (stored is null)
		{
			return Result.Failure(ErrorReason.Unknown, $"That upload session was not started by the {ServiceName} provider.");
		}

		try
		{
			await AbandonSessionCoreAsync(session, stored, cancellationToken).ConfigureAwait(false);
			return Result.Success();
		}
		catch (DriveRefusalException refusal)
		{
			return Result.Failure(refusal.Reason, refusal.Message);
		}
		catch (Exception caught) when (!IsCallersCancellation(caught, cancellationToken))
		{
			var failure = Classify(caught);
			// A session that is gone already is what was asked for.
			return failure.Reason == ErrorReason.NotFound ? Result.Success() : Result.Failure(failure.Reason, Describe("cancel the unfinished upload of", stored.Path, failure));
		}
	}

	/// <inheritdoc />
	public async Task<TransferResult> DownloadAsync(string sourcePath, Stream destination, long startOffset = 0, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
	{
		using var operation = _lifetime.Begin(cancellationToken);
		cancellationToken = operation.Token;
		var session = Session;
		ArgumentNullException.ThrowIfNull(destination);
		ArgumentOutOfRangeException.ThrowIfNegative(startOffset);
		var path = RequireItemPath(sourcePath, nameof(sourcePath));

		CumulativeProgressReporter? reporter = null;
		try
		{
			using var response = await OpenDownloadAsync(session, path, startOffset, cancellationToken).ConfigureAwait(false);
			// No file at that path.
			if (response is null)
			{
				return TransferResult.Failed(ErrorReason.NotFound, $"{ServiceName} has no file at '{path}'.", 0);
			}

			await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
			reporter = new(progress, response.Content.Headers.ContentLength);

			await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
			// A request that asked for a range and was answered in full is read from its start, with the bytes before the offset set aside.
			if (startOffset > 0 && response.StatusCode is not HttpStatusCode.PartialContent)
			{
				await SkipAsync(body, startOffset, cancellationToken).ConfigureAwait(false);
				reporter = new(progress, response.Content.Headers.ContentLength is { } whole ? Math.Max(0, whole - startOffset) : null);
			}

			var copied = await CopyAsync(body, destination, reporter, cancellationToken).ConfigureAwait(false);
			await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
			return TransferResult.Completed(copied);
		}
		catch (DriveRefusalException refusal)
		{
			return TransferResult.Failed(refusal.Reason, refusal.Message, reporter?.BytesTransferred ?? 0);
		}
		catch (Exception caught) when (!IsCallersCancellation(caught, cancellationToken))
		{
			var failure = Classify(caught);
			return TransferResult.Failed(failure.Reason, Describe("download", path, failure), reporter?.BytesTransferred ?? 0);
		}
	}

	/// <inheritdoc />
	public async Task<Result> DeleteAsync(string path, CancellationToken cancellationToken = default)
	{
		using var operation = _lifetime.Begin(cancellationToken);
		cancellationToken = operation.Token;
		var session = Session;
		var normalized = RequireItemPath(path, nameof(path));

		try
		{
			await DeleteCoreAsync(session, normalized, cancellationToken).ConfigureAwait(false);
			return Result.Success();
		}
		catch (DriveRefusalException refusal)
		{
			return Result.Failure(refusal.Reason, refusal.Message);
		}
		catch (Exception caught) when (!IsCallersCancellation(caught, cancellationToken))
		{
			var failure = Classify(caught);
			return Result.Failure(failure.Reason, Describe("delete", normalized, failure));
		}
	}

	/// <inheritdoc />
	public async Task<Result> MoveAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default)
	{
		using var operation = _lifetime.Begin(cancellationToken);
		cancellationToken = operation.Token;
		var session = Session;
		var from = RequireItemPath(sourcePath, nameof(sourcePath));
		var to = RequireItemPath(destinationPath, nameof(destinationPath));
		// Moving an item onto its own normalized path is done without asking the service, since
		// "a/b" and "/a//b/" name the same item.
		if (string.Equals(from, to, StringComparison.Ordinal))
		{
			return Result.Success();
		}

		try
		{
			await MoveCoreAsync(session, from, to, cancellationToken).ConfigureAwait(false);
			return Result.Success();
		}
		catch (DriveRefusalException refusal)
		{
			return Result.Failure(refusal.Reason, refusal.Message);
		}
		catch (Exception caught) when (!IsCallersCancellation(caught, cancellationToken))
		{
			var failure = Classify(caught);
			return Result.Failure(failure.Reason, Describe($"move '{from}' to", to, failure));
		}
	}

	/// <inheritdoc />
	/// <remarks>
	/// What is already at <paramref name="path"/> is asked first: an existing folder is <see cref="FolderCreationResult.AlreadyExists"/>, and an existing file is a failure.
	/// </remarks>
	public async Task<FolderCreationResult> CreateFolderAsync(string path, CancellationToken cancellationToken = default)
	{
		using var operation = _lifetime.Begin(cancellationToken);
		cancellationToken = operation.Token;
		var session = Session;
		var normalized = RequireItemPath(path, nameof(path));

		try
		{
			// Asking first turns an existing folder into AlreadyExists instead of a service
			// refusal or a duplicate.
			var existing = await GetMetadataCoreAsync(session, normalized, cancellationToken).ConfigureAwait(false);
			if (existing is { Kind: StorageItemKind.Folder })
			{
				return FolderCreationResult.AlreadyExists();
			}

			if (existing is not null)
			{
				return FolderCreationResult.Failed(ErrorReason.Unknown, $"{ServiceName} already has a file at '{normalized}', so a folder cannot be created there.");
			}

			await CreateFolderCoreAsync(session, normalized, cancellationToken).ConfigureAwait(false);
			return FolderCreationResult.Created();
		}
		catch (DriveRefusalException refusal)
		{
			return FolderCreationResult.Failed(refusal.Reason, refusal.Message);
		}
		catch (Exception caught) when (!IsCallersCancellation(caught, cancellationToken))
		{
			var failure = Classify(caught);
			return FolderCreationResult.Failed(failure.Reason, Describe("create the folder", normalized, failure));
		}
	}

	/// <inheritdoc />
	public async Task<StorageItemMetadata> GetMetadataAsync(string path, CancellationToken cancellationToken = default)
	{
		using var operation = _lifetime.Begin(cancellationToken);
		cancellationToken = operation.Token;
		var session = Session;
		// Unlike the other operations, the root (an empty normalized path) is allowed here.
		_ = path ?? throw new ArgumentNullException(nameof(path));
		var normalized = Normalize(path);

		StorageItemMetadata? metadata;
		try
		{
			metadata = await GetMetadataCoreAsync(session, normalized, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception caught) when (!IsCallersCancellation(caught, cancellationToken))
		{
			throw Fail("read the details of", normalized, caught);
		}

		// A missing item throws rather than returning null, matching the interface's contract for
		// details.
		return metadata ?? throw new FileNotFoundException($"{ServiceName} has no item at '{normalized}'.", normalized);
	}

	/// <inheritdoc />
	public virtual IReadOnlyCollection<ChecksumAlgorithm> ChecksumAlgorithms => [];

	/// <inheritdoc />
	public bool SupportsCapability(CapabilityFlag capability) => Capabilities.Contains(capability);

	/// <inheritdoc />
	public bool IsDisposed => _lifetime.IsDisposed;

	/// <inheritdoc />
	public ValueTask DisposeAsync() => new(_lifetime.DisposeAsync(Release));

	/// <inheritdoc />
	public void Dispose() => _lifetime.Dispose(Release);

	private void Release()
	{
		_session = null;
		// Disposing the client also disposes the handler chain; a supplied inner handler is left
		// to its owner.
		_http.Dispose();
	}

	protected virtual void OnDisconnected() { }
	/// <summary>
	/// Empty and whitespace-only segments are dropped, so "/a//b /" becomes "a/b" and "/" becomes
	/// the empty root.
	/// </summary>
	protected static string Normalize(string path) => string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
	protected static string RequireItemPath(string path, string parameterName)
	{
		ArgumentNullException.ThrowIfNull(path, parameterName);
		var normalized = Normalize(path);
		return normalized.Length == 0 ? throw new ArgumentException("A path naming an item is required; the root is not an item.", parameterName) : normalized;
	}

	protected static string NameOf(string normalized)
	{
		var slash = normalized.LastIndexOf('/');
		// Skips past the slash: "a/b/c" gives "c"; a path without a slash is its own name.
		return slash < 0 ? normalized : normalized[++slash..];
	}

	protected static string ParentOf(string normalized)
	{
		var slash = normalized.LastIndexOf('/');
		// "a/b/c" gives "a/b"; a top-level item's parent is the empty root.
		return slash < 0 ? string.Empty : normalized[..slash];
	}

	protected static string Join(string folder, string name) => folder.Length == 0 ? name : $"{folder}/{name}";

	/// <summary>
	/// How many bytes <paramref name="source"/> has left to give <em>now</em>, or <see langword="null"/> for a source that cannot tell.
	/// </summary>
	protected static long? RemainingLengthOf(Stream source)
	{
		try
		{
			// A seekable stream reports what is left after its position, never below zero; a
			// non-seekable one may still know its length or throw, which gives null.
			return source.CanSeek ? Math.Max(0, source.Length - source.Position) : source.Length;
		}
		catch (NotSupportedException)
		{
			return null;
		}
	}

	/// <summary>Reads until <paramref name="buffer"/> is full or the source ends, and reports how much it read.</summary>
	protected static async Task<int> FillAsync(Stream source, byte[] buffer, CancellationToken cancellationToken)
	{
		var filled = 0;
		// A single read may return fewer bytes than asked, so reads repeat until the buffer is
		// full or the stream ends with zero.
		while (filled < buffer.Length)
		{
			var read = await source.ReadAsync(buffer.AsMemory(filled), cancellationToken).ConfigureAwait(false);
			if (read == 0)
			{
				break;
			}

			filled += read;
		}

		return filled;
	}

	protected static DateTimeOffset? ParseTimestamp(JsonElement element, string property) => element.TryGetProperty(property, out var value) && value.ValueKind is JsonValueKind.String && DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var timestamp)
		? timestamp
		: null;

	/// <summary>
	/// Reads a size off a service's JSON, whether it is written as a quoted string or as a number.
	/// </summary>
	protected static long? ParseSize(JsonElement element, string property)
	{
		if (!element.TryGetProperty(property, out var value))
		{
			return null;
		}

		switch (value.ValueKind)
		{
			case JsonValueKind.String:
				// NumberStyles.None refuses signs, spaces and separators, so "-5" or "1,000" give
				// null rather than a wrong size.
				return long.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var quoted) ? quoted : null;

			// A number too large for a long, or with a fraction, falls through to null.
			case JsonValueKind.Number when value.TryGetInt64(out var number):
				return number;
		}

		return null;
	}

	protected static string? StringOf(JsonElement element, string property) => element.TryGetProperty(property, out var value) && value.ValueKind is JsonValueKind.String ? value.GetString() : null;

	protected static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
	{
		await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
		return await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken).ConfigureAwait(false);
	}

	internal async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
	{
		if (response.IsSuccessStatusCode)
		{
			return;
		}

		// An unreadable body still leaves the status to report.
		string? body;
		try
		{
			body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception secondReadException) when (secondReadException is HttpRequestException or IOException or TimeoutException)
		{
			body = null;
		}

		throw new DriveRequestException(response.StatusCode, ErrorCodeFrom(body));
	}

	/// <summary>
	/// The service's own name for what an error response means, read from its JSON body: a top-level <c>error_summary</c>, an OAuth <c>error</c> string, or the reason or code inside an <c>error</c> object.
	/// </summary>
	internal virtual string? ErrorCodeFrom(string? body)
	{
		if (string.IsNullOrWhiteSpace(body))
		{
			return null;
		}

		try
		{
			using var document = JsonDocument.Parse(body);
			var root = document.RootElement;
			if (root.ValueKind is not JsonValueKind.Object)
			{
				return null;
			}

			// A refusal named in one top-level sentence.
			if (StringOf(root, "error_summary") is { } summary)
			{
				// Trailing dots and slashes are trimmed so the summary reads as a code;
				// "path/not_found/.." becomes "path/not_found".
				return summary.TrimEnd('.', '/');
			}

			_ = root.TryGetProperty("error", out var error);
			if (error.ValueKind is JsonValueKind.String)
			{
				// OAuth's own error code, such as "invalid_grant".
				return error.GetString();
			}

			if (error.ValueKind is not JsonValueKind.Object)
			{
				return null;
			}

			// The first entry's reason is taken, being the most specific name the body gives.
			if (error.TryGetProperty("errors", out var errors) && errors.ValueKind is JsonValueKind.Array && errors.GetArrayLength() > 0 && StringOf(errors[0], "reason") is { } reason)
			{
				return reason;
			}

			// A named code is preferred to a numeric one.
			return StringOf(error, "code") is { } code && !int.TryParse(code, out _) ? code : StringOf(error, "status");
		}
		catch (JsonException)
		{
			// A body that is not JSON says nothing beyond the status.
			return null;
		}
	}

	/// <summary>How a service's refusal reads in this library's vocabulary.</summary>
	internal virtual ErrorReason ReasonFor(HttpStatusCode status, string? code) => code is "rateLimitExceeded" or "userRateLimitExceeded" or "activityLimitReached"
		? ErrorReason.NetworkFailure
		: status switch
		{
			HttpStatusCode.Unauthorized => ErrorReason.AuthFailure,
			HttpStatusCode.Forbidden => ErrorReason.PermissionDenied,
			HttpStatusCode.NotFound or HttpStatusCode.Gone => ErrorReason.NotFound,
			HttpStatusCode.RequestedRangeNotSatisfiable => ErrorReason.RangeNotSatisfiable,
			HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests => ErrorReason.NetworkFailure,
			_ when (int)status >= 500 => ErrorReason.NetworkFailure,
			_ => ErrorReason.Unknown,
		};

	internal DriveFailure Classify(Exception exception) => exception switch
	{
		DriveRequestException refusal => new(ReasonFor(refusal.Status, refusal.Code), FailureScope.Provider, refusal.Code is null ? $"HTTP {(int)refusal.Status}" : $"HTTP {(int)refusal.Status}, {refusal.Code}"),
		DriveRefusalException refusal => new(refusal.Reason, FailureScope.Provider, refusal.Message, IsComplete: true),
		// The provider's own sign-in refusal, which knows its own scope:
		OAuthException oauth => new(oauth.Reason, oauth.Scope, oauth.Message, IsComplete: true),
		OAuthRequestTimeoutException timedOut => new(ErrorReason.NetworkFailure, FailureScope.Endpoint, timedOut.BodyStalled
			? $"the connection stalled with no data for {OAuthRequestTimeoutException.Seconds(timedOut.Timeout)} seconds"
			: $"the service did not answer within {OAuthRequestTimeoutException.Seconds(timedOut.Timeout)} seconds"),
		HttpRequestException transport when transport.InnerException is OAuthRequestTimeoutException timedOut => Classify(timedOut),
		HttpRequestException transport when transport.StatusCode is { } status => new(ReasonFor(status, null), FailureScope.Provider, $"HTTP {(int)status}"),
		HttpRequestException => new(ErrorReason.NetworkFailure, FailureScope.Endpoint, "the service could not be reached"),
		TaskCanceledException or TimeoutException => new(ErrorReason.NetworkFailure, FailureScope.Endpoint, "the service did not answer in time"),
		IOException => new(ErrorReason.NetworkFailure, FailureScope.Endpoint, "the connection broke part way through"),
		JsonException => new(ErrorReason.Unknown, FailureScope.Provider, "the service answered with something Allalin could not read"),
		_ => new(ErrorReason.Unknown, FailureScope.Endpoint, exception.GetType().Name),
	};

	/// <summary>
	/// What is said about a path that could not be served: a complete detail as it stands, otherwise a sentence naming the service, the action and the path.
	/// </summary>
	internal string Describe(string action, string path, DriveFailure failure) => failure.IsComplete
		? failure.Detail
		: path.Length == 0
			? $"{ServiceName} refused to {action} the account: {failure.Detail}."
			: $"{ServiceName} could not {action} '{path}': {failure.Detail}.";

	internal CloudDriveProviderException Fail(string action, string path, Exception exception)
	{
		var failure = Classify(exception);
		// The sign-in's account check carries no path, so it gets its own wording.
		var message = action == "sign in to" && !failure.IsComplete
			? $"{ServiceName} refused the sign-in for this connection ({failure.Detail}).{(failure.Reason is ErrorReason.AuthFailure ? " Open the connection's Edit screen and use Sign in again." : string.Empty)}"
			: Describe(action, path, failure);
		return new(failure.Reason, message, exception, failure.Scope);
	}

	internal static HttpRequestMessage Listing(HttpRequestMessage request) => OAuthTimeoutHandler.MarkAsListingRequest(request);

	/// <summary>
	/// Fetches a listing page, asking again after a delay while the failure is one worth asking again about, up to the configured number of attempts.
	/// </summary>
	internal async Task<T> FetchListingPageAsync<T>(Func<CancellationToken, Task<T>> fetch, CancellationToken cancellationToken)
	{
		// The loop ends only by returning or throwing; the first filter retries while attempts
		// remain, the second annotates the final failure of a retried fetch.
		for (var attempt = 1; ; attempt++)
		{
			try
			{
				return await fetch(cancellationToken).ConfigureAwait(false);
			}
			catch (CloudDriveProviderException caught) when (IsWorthAskingAgain(caught) && attempt < Timeouts.ListingAttempts)
			{
				// The delay grows with the attempt number as the timeouts define; the caller's
				// token still ends the wait.
				await Task.Delay(Timeouts.ListingRetryDelayBefore(attempt + 1), TimeProvider.System, cancellationToken).ConfigureAwait(false);
			}
			catch (CloudDriveProviderException caught) when (IsWorthAskingAgain(caught) && attempt > 1)
			{
				throw new CloudDriveProviderException(caught.Reason, $"{caught.Message.TrimEnd('.')} (asked {attempt} times).", caught.InnerException, caught.Scope);
			}
		}
	}

	private static bool IsWorthAskingAgain(CloudDriveProviderException exception) => exception.Reason is ErrorReason.NetworkFailure;

	protected static bool IsCallersCancellation(Exception exception, CancellationToken cancellationToken) => exception is OperationCanceledException && cancellationToken.IsCancellationRequested;

	private static async Task<long> CopyAsync(Stream body, Stream destination, CumulativeProgressReporter reporter, CancellationToken cancellationToken)
	{
		var buffer = new byte[DownloadBufferBytes];
		long copied = 0;
		// Reporting zero first lets a listener see the transfer start even for an empty body.
		reporter.Report(0);
		while (true)
		{
			var read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
			if (read == 0)
			{
				return copied;
			}

			await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
			copied += read;
			reporter.Report(copied);
		}
	}

	private static async Task SkipAsync(Stream body, long count, CancellationToken cancellationToken)
	{
		byte[] buffer = new byte[DownloadBufferBytes];
		while (count > 0)
		{
			// The cast is within range because the minimum never exceeds the buffer length.
			var read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count)), cancellationToken).ConfigureAwait(false);
			if (read == 0)
			{
				// A body ending before the offset means the file shrank since the earlier part was
				// downloaded.
				throw new DriveRefusalException(ErrorReason.Unknown, "The file is shorter than the part of it already downloaded.");
			}

			count -= read;
		}
	}

	/// <summary>Reads an upload source part by part, keeping its stream open while parts are asked for in order.</summary>
	internal sealed class SessionReader(ResumableUploadSource source, int chunkBytes) : IAsyncDisposable
	{
		private Stream? _stream;
		private long _position = -1;

		public byte[] Buffer { get; } = new byte[chunkBytes];

		/// <summary>Fills <see cref="Buffer"/> with the bytes from <paramref name="offset"/> on and reports how many it read.</summary>
		public async Task<int> ReadAtAsync(long offset, CancellationToken cancellationToken)
		{
			// The open stream is reused only when the next offset follows on from the last read;
			// any other offset reopens from there.
			if (_stream is null || _position != offset)
			{
				if (_stream is not null)
				{
					await _stream.DisposeAsync().ConfigureAwait(false);
				}

				// From the offset to the end of the source.
				_stream = await source.OpenRangeAsync(offset, source.Length - offset, cancellationToken).ConfigureAwait(false);
				_position = offset;
			}

			var filled = await FillAsync(_stream, Buffer, cancellationToken).ConfigureAwait(false);
			// Tracking the position lets the next sequential part reuse this stream.
			_position += filled;
			return filled;
		}

		public async ValueTask DisposeAsync()
		{
			if (_stream is not null)
			{
				await _stream.DisposeAsync().ConfigureAwait(false);
			}
		}
	}

	/// <summary>What went wrong with a request, already given its meaning in this library's vocabulary.</summary>
	internal readonly record struct DriveFailure(ErrorReason Reason, FailureScope Scope, string Detail, bool IsComplete = false);

	/// <summary>An outcome refused with a reason and a complete message.</summary>
	internal sealed class DriveRefusalException(ErrorReason reason, string message) : Exception(message)
	{
		public ErrorReason Reason { get; } = reason;
	}
}
