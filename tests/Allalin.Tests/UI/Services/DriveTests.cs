/*
 * Mounts an S3 connection as a drive through the services AppServices builds and checks what that
 * leaves behind: files readable at the mount point, a login item and an entry in the file
 * manager's places, all taken away once the connection stops mounting. A second test unmounts the
 * drive outside the program and has a freshly built provider remount it as a next start would. The
 * constructor saves, then redirects, the environment variables those services read before building
 * them. Each test seeds its own bucket and stored credentials through S3ConnectionAsync, and
 * Dispose unmounts before anything else is torn down.
 */
using Amazon.S3.Model;
using Microsoft.Extensions.DependencyInjection;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.Drives;
using Xunit;

namespace Allalin.Tests.UI.Services;

/// <summary>
/// A connection mounted as a drive as AppServices wires DriveMounts: Debian's rclone over FUSE, an S3
/// connection on the local moto server (.ci/services/s3.sh), credentials in the vault file, the login
/// item and the file manager's places under a home of the test's own.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public sealed class DriveTests : IDisposable
{
    private const string Endpoint = "http://127.0.0.1:5000";
    /// <summary>
    /// Every variable the constructor changes; the initializer below saves their values first and
    /// Dispose puts them back.
    /// </summary>
    private static readonly string[] Variables = ["ALLALIN_CREDENTIAL_STORE", "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "AWS_CA_BUNDLE"];

    private readonly Dictionary<string, string?> _previous = Variables.ToDictionary(name => name, Environment.GetEnvironmentVariable);
    private readonly DataFolder _data = new();
    /// <summary>
    /// A bucket of this test instance's own: "drive-" plus the first 12 lowercase hex digits of a
    /// new GUID, so tests never see each other's objects.
    /// </summary>
    private readonly string _bucket = "drive-" + Guid.NewGuid().ToString("N")[..12];
    private readonly ServiceProvider _services;

    public DriveTests()
    {
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", "file");
        Environment.SetEnvironmentVariable("HOME", _data.Path);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_data.Path, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_data.Path, "share"));
        // The machine image points the AWS SDKs at its own CA bundle, which rclone's S3 client refuses.
        Environment.SetEnvironmentVariable("AWS_CA_BUNDLE", null);
        // Built only after the variables are set, so the services take the test's home, config and
        // data folders and the file credential store.
        _services = AppServices.Build();
        AppDatabase.Migrate(_services);
    }

    private string PlacesFile => Path.Combine(_data.Path, "share", "user-places.xbel");

    private string LoginItem => Path.Combine(_data.Path, "config", "autostart", DriveAutostart.ItemName + ".desktop");

    [Fact]
    public async Task A_connection_set_to_mount_shows_its_files_as_a_drive_until_it_is_turned_off()
    {
        // An empty places document is written first, so the check below finds the mount point's
        // file URI added to it.
        Directory.CreateDirectory(Path.GetDirectoryName(PlacesFile)!);
        await File.WriteAllTextAsync(PlacesFile, "<?xml version=\"1.0\"?>\n<xbel xmlns:bookmark=\"http://www.freedesktop.org/standards/desktop-bookmarks\"></xbel>\n",
            TestContext.Current.CancellationToken);
        var connection = await S3ConnectionAsync(mountAsDrive: true);
        var drives = Drives();

        // mountAsDrive is on, so applying the connection's setting mounts it.
        var mounted = await drives.ApplyAsync(connection.Id, cancellationToken: TestContext.Current.CancellationToken);

        Assert.Equal(DriveMountState.Mounted, mounted.State);
        // Read through the mount point: the text S3ConnectionAsync put in the bucket.
        Assert.Equal("on the drive", await File.ReadAllTextAsync(Path.Combine(mounted.MountPoint!, "report.txt"), TestContext.Current.CancellationToken));
        Assert.Contains(MountDrivesCommand.Switch, await File.ReadAllTextAsync(LoginItem, TestContext.Current.CancellationToken));
        Assert.Contains(DriveShortcuts.FileUri(mounted.MountPoint!), await File.ReadAllTextAsync(PlacesFile, TestContext.Current.CancellationToken));

        // The setting changes in the database only; the next ApplyAsync reads it and unmounts.
        await _services.GetRequiredService<ConnectionRepository>().UpdateDetailsAsync(connection.Id, connection.RootPath, connection.Name,
            TestContext.Current.CancellationToken, mountAsDrive: false);
        var unmounted = await drives.ApplyAsync(connection.Id, cancellationToken: TestContext.Current.CancellationToken);

        Assert.Equal(DriveMountState.Unmounted, unmounted.State);
        Assert.False(MountTable.Contains(DrivePlatform.Linux, mounted.MountPoint!));
        Assert.False(File.Exists(LoginItem));
    }

    [Fact]
    public async Task A_drive_that_went_away_is_put_back_at_the_next_start()
    {
        var connection = await S3ConnectionAsync(mountAsDrive: true);
        var mountPoint = (await Drives().ApplyAsync(connection.Id, cancellationToken: TestContext.Current.CancellationToken)).MountPoint!;

        // Unmounts behind the program's back, with a 20-second limit, as a drive lost between runs
        // would be.
        await SystemProcessLauncher.Instance.RunAsync(new ProcessLaunch("fusermount3", ["-u", mountPoint]), TimeSpan.FromSeconds(20),
            TestContext.Current.CancellationToken);
        Assert.False(MountTable.Contains(DrivePlatform.Linux, mountPoint));

        // A second provider over the same home and database plays the next start; it is disposed
        // when the test ends.
        await using var nextStart = AppServices.Build();
        var afterRestart = nextStart.GetRequiredService<DriveMounts>();
        // attempts: 1 limits the remount to a single try.
        var statuses = await afterRestart.RemountAllAsync(TestContext.Current.CancellationToken, attempts: 1);

        Assert.Equal(DriveMountState.Mounted, Assert.Single(statuses).State);
        Assert.True(File.Exists(Path.Combine(mountPoint, "report.txt")));
        // Unmounted through the provider that remounted it, before Dispose tears down the first
        // one.
        await afterRestart.UnmountAllAsync(TestContext.Current.CancellationToken);
        Assert.False(MountTable.Contains(DrivePlatform.Linux, mountPoint));
    }

    /// <summary>The drives of one start of the program: AppServices' DriveMounts under this test's home.</summary>
    private DriveMounts Drives() => _services.GetRequiredService<DriveMounts>();

    private async Task<Connection> S3ConnectionAsync(bool mountAsDrive)
    {
        var secrets = new Dictionary<string, string>
        {
            ["AccessKey"] = "testing", ["SecretKey"] = "testing", ["Bucket"] = _bucket, ["Region"] = "us-east-1", ["ServiceUrl"] = Endpoint,
        };
        // Mounting as a drive is set on the connection before the workspace stores it.
        var connection = Connection.Create(ProviderType.AmazonS3, "vault:s3", string.Empty);
        connection.ChangeMountAsDrive(mountAsDrive);
        // An admin client built from the same secrets creates the bucket on the local endpoint and
        // puts report.txt in it, the file both tests read.
        using (var admin = S3ProviderConfig.FromCredentials(ProviderCredentials.Create(connection.Id, ProviderType.AmazonS3, string.Empty, secrets)).CreateClient())
        {
            await admin.PutBucketAsync(new PutBucketRequest { BucketName = _bucket }, TestContext.Current.CancellationToken);
            await admin.PutObjectAsync(new PutObjectRequest { BucketName = _bucket, Key = "report.txt", ContentBody = "on the drive" },
                TestContext.Current.CancellationToken);
        }

        await _data.WorkspaceWithAsync(connection);
        // The secrets are stored under the connection's id in the file credential store the
        // constructor chose.
        await _services.GetRequiredService<ICredentialStore>().SaveAsync(connection.Id, secrets, TestContext.Current.CancellationToken);
        return connection;
    }

    /// <summary>
    /// Order matters: unmount first, then dispose the services, then remove the data folder, and
    /// only then restore the environment.
    /// </summary>
    public void Dispose()
    {
        // A drive a failed test left behind would keep the data folder busy.
        Drives().UnmountAllAsync().GetAwaiter().GetResult();
        _services.Dispose();
        _data.Dispose();
        foreach (var (name, value) in _previous)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }
}
