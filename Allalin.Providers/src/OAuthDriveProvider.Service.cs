using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// The state every OAuth drive shares, and the requests a derived provider makes for its service.
/// </summary>
public abstract partial class OAuthDriveProvider
{
    /// <summary>How much one download read moves at a time.</summary>
    internal const int DownloadBufferBytes = 256 * 1024;

    internal const string ChecksumMismatchText =
        "The uploaded copy did not match the file on this computer, so the upload will start over.";

    internal const string SourceChangedText =
        "The file changed on this computer while it was being uploaded, so the upload will start over.";

    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private OAuthSession? _session;
    private ProviderSession? _providerSession;
    private Func<IReadOnlyDictionary<string, string>, CancellationToken, Task>? _persist;

    /// <summary>The kind this instance was registered under.</summary>
    public ProviderType ProviderType { get; }

    /// <summary>The service's name, endpoints and sign-in.</summary>
    public OAuthServiceDefinition Service { get; }

    /// <summary>The page size a listing names, or null to let the service decide.</summary>
    public int? PageSize { get; }

    /// <summary>The most one upload request sends.</summary>
    public int UploadChunkBytes { get; }

    /// <summary>How long a request may take, and how often a listing is asked again.</summary>
    public OAuthTimeouts Timeouts { get; }

    /// <summary>The immediate children of the normalised <paramref name="path"/>.</summary>
    protected abstract IAsyncEnumerable<StorageItem> ListItemsAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Asks the service who is signed in, proving the tokens work.</summary>
    internal abstract Task VerifyAccountAsync(OAuthSession session, CancellationToken cancellationToken);

    /// <summary>Uploads a stream to <paramref name="path"/>, returning how many bytes went up.</summary>
    internal abstract Task<long> UploadCoreAsync(OAuthSession session, Stream source, string path, CumulativeProgressReporter reporter, CancellationToken cancellationToken);

    /// <summary>The <see cref="DriveUploadSession.Kind"/> this provider's sessions are recorded under.</summary>
    internal abstract string UploadSessionKind { get; }

    /// <summary>Uploads in a session, resuming <paramref name="stored"/> when it is still good, and returns the bytes stored.</summary>
    internal abstract Task<long> UploadInSessionCoreAsync(OAuthSession session, ResumableUploadSource source, string path,
        DriveUploadSession? stored, IUploadSessionJournal journal, CumulativeProgressReporter reporter, CancellationToken cancellationToken);

    /// <summary>Tells the service an unfinished session will not be finished.</summary>
    internal abstract Task AbandonSessionCoreAsync(OAuthSession session, DriveUploadSession stored, CancellationToken cancellationToken);

    /// <summary>The response whose body is the file from <paramref name="startOffset"/> on, or null when there is no file.</summary>
    internal abstract Task<HttpResponseMessage?> OpenDownloadAsync(OAuthSession session, string path, long startOffset, CancellationToken cancellationToken);

    internal abstract Task DeleteCoreAsync(OAuthSession session, string path, CancellationToken cancellationToken);

    internal abstract Task CreateFolderCoreAsync(OAuthSession session, string path, CancellationToken cancellationToken);

    internal abstract Task MoveCoreAsync(OAuthSession session, string from, string to, CancellationToken cancellationToken);

    /// <summary>The item at <paramref name="path"/>, or null when there is none.</summary>
    internal abstract Task<StorageItemMetadata?> GetMetadataCoreAsync(OAuthSession session, string path, CancellationToken cancellationToken);
}
