/*
 * Runs the cloud providers against local services: S3, Azure Blob and Google Cloud Storage, each
 * through a ProviderJobTests subclass that overrides ConnectAsync and uses its Provider, Folder,
 * Token, Credentials and text upload and download helpers. SessionUploads is shared by the three:
 * it writes a file of random bytes, wraps it as a ResumableUploadSource whose stream fails with
 * IOException after a byte limit, and runs the same upload twice with one MemoryJournal. The first
 * run breaks off and must leave state in the journal; the second runs to the end and should
 * continue from that state, which each test checks by downloading the object and comparing bytes.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Amazon.S3;
using Amazon.S3.Model;
using Allalin.Core;
using Allalin.Providers;
using Xunit;

namespace Allalin.Tests.Providers;

/// <summary>What the session-upload tests share: a file on disk and an upload interrupted part way.</summary>
internal static class SessionUploads
{
    public static string WriteFile(int length)
    {
        // A random name in the temporary folder so runs do not collide; the file is not deleted
        // here.
        var path = Path.Combine(Path.GetTempPath(), "allalin-upload-" + Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(length));
        return path;
    }

    /// <summary>
    /// The file as the transfer engine hands it to a provider; past <paramref name="breakAfterBytes"/>
    /// read, reading breaks off, as when the disk goes away mid-upload.
    /// </summary>
    public static async Task<ResumableUploadSource> SourceAsync(string path, long breakAfterBytes = long.MaxValue)
    {
        var files = new LocalTransferFileStore();
        // One counter shared by every stream this source opens, so the limit applies to the total
        // read through the source rather than to each stream.
        var read = new StrongBox<long>();
        return new ResumableUploadSource(files, path, await files.DescribeSourceAsync(path, TestContext.Current.CancellationToken),
            (stream, _) => new BreakingStream(stream, read, breakAfterBytes));
    }

    /// <summary>
    /// A read-only, forward-only wrapper that counts bytes read into the shared counter.
    /// </summary>
    private sealed class BreakingStream(Stream inner, StrongBox<long> read, long limit) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // The check happens before reading, so the read that crosses the limit still completes
            // and the next one throws; with a 7 MiB limit and 5 MiB reads, the reads give 5 then
            // 10 MiB and the third throws.
            if (read.Value >= limit) throw new IOException("The disk went away.");
            var count = await inner.ReadAsync(buffer, cancellationToken);
            read.Value += count;
            return count;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        /// <summary>
        /// Synchronous reads block on the async path so they also count and break.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, default).GetAwaiter().GetResult();
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // Disposing the wrapper also disposes the file stream it wraps.
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Breaks an upload of <paramref name="file"/> off after <paramref name="breakAfterBytes"/>, then runs it again to the end.</summary>
    public static async Task<(TransferResult Broken, TransferResult Resumed)> BreakAndResumeAsync(
        IResumableUploadProvider provider, string file, string destination, MemoryJournal journal, long breakAfterBytes)
    {
        // First run with the limit; it is expected to fail part way.
        var broken = await provider.UploadInSessionAsync(await SourceAsync(file, breakAfterBytes), destination, journal,
            cancellationToken: TestContext.Current.CancellationToken);
        // The broken run must have saved state, or the second run would have nothing to resume
        // from.
        Assert.NotNull(journal.State);
        // Second run with no limit, using the same destination and journal.
        var resumed = await provider.UploadInSessionAsync(await SourceAsync(file), destination, journal,
            cancellationToken: TestContext.Current.CancellationToken);
        return (broken, resumed);
    }
}

/// <summary>
/// The bucket is created with versioning turned on through a separate admin client before the
/// provider connects with its own client from the factory.
/// </summary>
public class S3ProviderTests : ProviderJobTests
{
    private const string Endpoint = "http://127.0.0.1:5000";
    /// <summary>
    /// A lowercase hex suffix from a Guid gives a fresh bucket name per run that fits S3's
    /// lowercase naming rule.
    /// </summary>
    private static readonly string Bucket = "allalin-" + Guid.NewGuid().ToString("N")[..12];

    static S3ProviderTests()
    {
        // moto answers for every region; the SDK must not look for an instance profile.
        Environment.SetEnvironmentVariable("AWS_EC2_METADATA_DISABLED", "true");
    }

    private static Dictionary<string, string> Settings() => new()
    {
        ["AccessKey"] = "testing", ["SecretKey"] = "testing", ["Bucket"] = Bucket, ["Region"] = "us-east-1", ["ServiceUrl"] = Endpoint,
    };

    protected override async Task<ICloudProvider> ConnectAsync()
    {
        var credentials = Credentials(ProviderType.AmazonS3, Settings());
        // The admin client is disposed once the bucket is set up.
        using (var admin = S3ProviderConfig.FromCredentials(credentials).CreateClient())
        {
            await admin.PutBucketAsync(new PutBucketRequest { BucketName = Bucket }, Token);
            // Versioning lets two uploads of one key keep two versions for the history test.
            await admin.PutBucketVersioningAsync(new PutBucketVersioningRequest
            {
                BucketName = Bucket,
                VersioningConfig = new S3BucketVersioningConfig { Status = VersionStatus.Enabled },
            }, Token);
        }

        var provider = new S3Provider(config => config.CreateClient());
        await provider.ConnectAsync(credentials, Token);
        return provider;
    }

    /// <summary>
    /// The cast reaches S3Provider's resumable session upload.
    /// </summary>
    private S3Provider S3 => (S3Provider)Provider;

    [Fact]
    public async Task An_earlier_version_is_listed_and_restored()
    {
        await UploadTextAsync(Folder + "/draft.txt", "first");
        await UploadTextAsync(Folder + "/draft.txt", "second");

        var history = await ((IVersionHistoryProvider)Provider).ListVersionsAsync(Folder + "/draft.txt", Token);
        Assert.True(history.IsSuccess, history.ErrorMessage);
        Assert.Equal(2, history.Versions.Count);
        // The non-current version is the first upload.
        var first = history.Versions.Single(version => !version.IsCurrent);

        var restored = await ((IVersionHistoryProvider)Provider).RestoreVersionAsync(Folder + "/draft.txt", first.VersionId!, Token);

        Assert.True(restored.IsSuccess, restored.ErrorMessage);
        Assert.Equal("first", await DownloadTextAsync(Folder + "/draft.txt"));
    }

    [Fact]
    public async Task A_share_link_reads_the_file_without_the_keys()
    {
        await UploadTextAsync(Folder + "/shared.txt", "for anyone");

        // A signed link valid for an hour, fetched with a plain HttpClient carrying no keys.
        var link = await Provider.CreateShareLinkAsync(Folder + "/shared.txt", TimeSpan.FromHours(1), Token);

        Assert.True(link.IsSuccess, link.ErrorMessage);
        using var http = new HttpClient();
        Assert.Equal("for anyone", await http.GetStringAsync(link.GetUrl(), Token));
    }

    [Fact]
    public async Task An_interrupted_session_upload_resumes_from_the_parts_already_stored()
    {
        // An 11 MiB file broken off after 7 MiB have been read.
        var file = SessionUploads.WriteFile(11 * 1024 * 1024);
        var journal = new MemoryJournal();

        var (broken, resumed) = await SessionUploads.BreakAndResumeAsync(S3, file, Folder + "/big.bin", journal, 7 * 1024 * 1024);

        Assert.False(broken.IsSuccess);
        Assert.True(resumed.IsSuccess, resumed.ErrorMessage);
        // After the resumed run succeeds the journal holds no state.
        Assert.Null(journal.State);
        Assert.Single(journal.Saved);
        var into = new MemoryStream();
        await Provider.DownloadAsync(Folder + "/big.bin", into, cancellationToken: Token);
        Assert.Equal(File.ReadAllBytes(file), into.ToArray());
    }

    [Fact]
    public async Task A_bucket_that_is_not_there_fails_the_connect_as_not_found()
    {
        var settings = Settings();
        // A random bucket name that is never created.
        settings["Bucket"] = "allalin-missing-" + Guid.NewGuid().ToString("N")[..8];
        using var provider = new S3Provider(config => config.CreateClient());

        var failure = await Assert.ThrowsAsync<S3ProviderException>(() => provider.ConnectAsync(Credentials(ProviderType.AmazonS3, settings), Token));

        Assert.Equal(ErrorReason.NotFound, failure.Reason);
    }
}

/// <summary>
/// A new container per run, created if absent before connecting; blocks of 256 KiB staged one at a
/// time make a 2 MiB file eight blocks.
/// </summary>
public class AzureBlobProviderTests : ProviderJobTests
{
    private static readonly string Container = "allalin-" + Guid.NewGuid().ToString("N")[..12];

    private static Dictionary<string, string> Settings() => new()
    {
        ["AccountName"] = AzureBlobProviderConfig.EmulatorAccountName,
        ["AccountKey"] = AzureBlobProviderConfig.EmulatorAccountKey,
        ["Container"] = Container,
        ["ServiceUrl"] = AzureBlobProviderConfig.DefaultEmulatorServiceUrl,
    };

    protected override async Task<ICloudProvider> ConnectAsync()
    {
        var credentials = Credentials(ProviderType.AzureBlob, Settings());
        await AzureBlobProviderConfig.FromCredentials(credentials).CreateContainerClient().CreateIfNotExistsAsync(cancellationToken: Token);
        var provider = new AzureBlobProvider(config => config.CreateContainerClient(),
            transferOptions: AzureBlobTransferOptions.Create(blockSizeBytes: 256 * 1024, maxParallelUploads: 1));
        await provider.ConnectAsync(credentials, Token);
        return provider;
    }

    [Fact]
    public async Task An_interrupted_session_upload_stages_only_the_blocks_it_lacks()
    {
        // Breaking after 1 MiB read falls halfway, at about four of the eight blocks.
        var file = SessionUploads.WriteFile(2 * 1024 * 1024);
        var journal = new MemoryJournal();

        var (broken, resumed) = await SessionUploads.BreakAndResumeAsync((AzureBlobProvider)Provider, file, Folder + "/big.bin", journal, 1024 * 1024);

        Assert.False(broken.IsSuccess);
        Assert.True(resumed.IsSuccess, resumed.ErrorMessage);
        Assert.Null(journal.State);
        Assert.Single(journal.Saved);
        var into = new MemoryStream();
        await Provider.DownloadAsync(Folder + "/big.bin", into, cancellationToken: Token);
        Assert.Equal(File.ReadAllBytes(file), into.ToArray());
    }

    [Fact]
    public async Task A_copy_without_overwrite_leaves_an_existing_destination_as_it_was()
    {
        await UploadTextAsync(Folder + "/new.txt", "new");
        await UploadTextAsync(Folder + "/old.txt", "old");

        // Copying onto an existing destination without overwrite reports DestinationExists and
        // leaves its content as it was.
        var copied = await Provider.CopyAsync(Folder + "/new.txt", Folder + "/old.txt", overwrite: false, Token);

        Assert.Equal(CopyOutcome.DestinationExists, copied.Outcome);
        Assert.Equal("old", await DownloadTextAsync(Folder + "/old.txt"));
    }

    [Fact]
    public async Task Version_history_where_the_account_keeps_none_says_so()
    {
        await UploadTextAsync(Folder + "/draft.txt", "first");

        var history = await ((IVersionHistoryProvider)Provider).ListVersionsAsync(Folder + "/draft.txt", Token);

        // The container keeps no versions, so the history is reported unavailable with a message
        // saying so.
        Assert.True(history.IsUnavailable, history.ErrorMessage);
        Assert.Contains("versioning is not turned on", history.ErrorMessage);
    }

    [Fact]
    public async Task A_wrong_account_key_fails_the_connect_as_an_authentication_failure()
    {
        var settings = Settings();
        // The account key is replaced with a different value that is still valid base64.
        settings["AccountKey"] = Convert.ToBase64String(new byte[64]);
        using var provider = new AzureBlobProvider(config => config.CreateContainerClient());

        var failure = await Assert.ThrowsAsync<AzureBlobProviderException>(() => provider.ConnectAsync(Credentials(ProviderType.AzureBlob, settings), Token));

        Assert.Equal(ErrorReason.AuthFailure, failure.Reason);
    }
}

/// <summary>
/// Uses a fixed bucket and key file; uploads go in chunks of the granularity size, so the test file
/// spans several chunks.
/// </summary>
public class GcsProviderTests : ProviderJobTests
{
    /// <summary>The bucket and service account key the cloud stand-in (.ci/services/cloud.sh) serves.</summary>
    private static Dictionary<string, string> Settings() => new()
    {
        ["Bucket"] = "allalin-tests",
        ["AuthMethod"] = nameof(GcsAuthMethod.KeyFile),
        ["ServiceAccountKeyPath"] = "/var/lib/allalin-cloud-standin/service-account.json",
    };

    protected override async Task<ICloudProvider> ConnectAsync()
    {
        var provider = new GcsProvider(GcsTransferOptions.Create(uploadChunkBytes: GcsTransferOptions.ChunkGranularityBytes));
        await provider.ConnectAsync(Credentials(ProviderType.GoogleCloudStorage, Settings()), Token);
        return provider;
    }

    [Fact]
    public async Task An_interrupted_session_upload_carries_on_in_the_same_session()
    {
        // One MiB plus 100 bytes, broken off after 600 KiB have been read.
        var file = SessionUploads.WriteFile(1024 * 1024 + 100);
        var journal = new MemoryJournal();

        var (broken, resumed) = await SessionUploads.BreakAndResumeAsync((GcsProvider)Provider, file, Folder + "/big.bin", journal, 600 * 1024);

        Assert.False(broken.IsSuccess);
        Assert.True(resumed.IsSuccess, resumed.ErrorMessage);
        Assert.Single(journal.Saved);
        var into = new MemoryStream();
        await Provider.DownloadAsync(Folder + "/big.bin", into, cancellationToken: Token);
        Assert.Equal(File.ReadAllBytes(file), into.ToArray());
    }

    [Fact]
    public async Task A_bucket_that_is_not_there_fails_the_connect_as_not_found()
    {
        var settings = Settings();
        // A bucket name the local service does not serve.
        settings["Bucket"] = "allalin-missing";
        // Default transfer options; only the connect is tested.
        using var provider = new GcsProvider();

        var failure = await Assert.ThrowsAsync<GcsProviderException>(() => provider.ConnectAsync(Credentials(ProviderType.GoogleCloudStorage, settings), Token));

        Assert.Equal(ErrorReason.NotFound, failure.Reason);
    }
}
