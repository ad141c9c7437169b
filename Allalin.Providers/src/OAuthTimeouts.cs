namespace Allalin.Providers;

/// <summary>
/// How long an OAuth drive's requests may take, and how often a listing page is asked for again
/// when the service does not answer.
/// </summary>
public sealed record OAuthTimeouts
{
    /// <summary>Ten seconds to connect, thirty for an answer to start, thirty of silence within a body, three listing attempts.</summary>
    public static readonly OAuthTimeouts Default = new();

    /// <summary>How long opening a connection may take.</summary>
    public TimeSpan Connect { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long a request may wait for the answer to start.</summary>
    public TimeSpan Response { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long a body may go without a byte before the request is given up.</summary>
    public TimeSpan BodyStall { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How many times a listing page is asked for before its failure is reported.</summary>
    public int ListingAttempts { get; init; } = 3;

    /// <summary>The wait before the first repeat of a listing request; each later one waits twice as long.</summary>
    public TimeSpan ListingRetryDelay { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>The wait before listing attempt <paramref name="attempt"/> (the second attempt is 2).</summary>
    public TimeSpan ListingRetryDelayBefore(int attempt) =>
        ListingRetryDelay * Math.Pow(2, Math.Max(0, attempt - 2));
}

/// <summary>
/// Applies <see cref="OAuthTimeouts"/> to every request: an answer that does not start in time,
/// or a body that goes silent, ends the request with an <see cref="OAuthRequestTimeoutException"/>.
/// </summary>
internal sealed class OAuthTimeoutHandler : DelegatingHandler
{
    private static readonly HttpRequestOptionsKey<bool> ListingKey = new("Allalin.OAuth.Listing");

    private readonly OAuthTimeouts _timeouts;
    private readonly bool _ownsInner;

    public OAuthTimeoutHandler(OAuthTimeouts timeouts, HttpMessageHandler inner, bool ownsInner)
        : base(inner)
    {
        _timeouts = timeouts;
        _ownsInner = ownsInner;
    }

    /// <summary>Marks a request as a listing page, which <see cref="OAuthDriveProvider"/> asks for again after a timeout.</summary>
    public static HttpRequestMessage MarkAsListingRequest(HttpRequestMessage request)
    {
        request.Options.Set(ListingKey, true);
        return request;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var answer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        answer.CancelAfter(_timeouts.Response);
        HttpResponseMessage response;
        try
        {
            response = await base.SendAsync(request, answer.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new OAuthRequestTimeoutException(_timeouts.Response, bodyStalled: false, exception);
        }

        // The body is read later, through a stream that gives up when it goes silent.
        var inner = response.Content;
        var guarded = new StreamContent(new StallGuardStream(await inner.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), _timeouts.BodyStall));
        foreach (var header in inner.Headers)
        {
            guarded.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        response.Content = guarded;
        return response;
    }

    protected override void Dispose(bool disposing)
    {
        // A supplied inner handler belongs to whoever supplied it.
        if (disposing && !_ownsInner)
        {
            InnerHandler = null!;
        }

        base.Dispose(disposing);
    }

    /// <summary>A body stream whose every read must bring a byte within the stall window.</summary>
    private sealed class StallGuardStream(Stream inner, TimeSpan stall) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            window.CancelAfter(stall);
            try
            {
                return await inner.ReadAsync(buffer, window.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw new OAuthRequestTimeoutException(stall, bodyStalled: true, exception);
            }
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
