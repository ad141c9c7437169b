/*
 * Exercises the connection broker against a real S3 bucket, with the broker called directly by a
 * client. InitializeAsync saves the Connection's keys in a file vault and creates the bucket. It
 * then wires the grant repository, the brokered provider source and the broker, and uploads five
 * files through a lease. Each test sends requests through a SharedConnectionClient whose transport
 * hands every operation to HandleAsync for the fixed Laptop peer, so the grants GiveAsync writes
 * decide what succeeds. MaximumPageItems is 2, so the five files list over three pages. Both tests
 * depend on that paging.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Xunit;

namespace Allalin.Tests.UI.Sharing;

/// <summary>
/// The broker's rules, with a client asking it directly: an S3 Connection on moto_server
/// (.ci/services/s3.sh) lent through the vault as AppServices joins it, grants in the database.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class ConnectionBrokerTests : IAsyncLifetime
{
    /// <summary>
    /// The single peer every request comes from; GiveAsync grants to it and ClientOf speaks as it,
    /// so grants and requests always match.
    /// </summary>
    private static readonly SharingPeer Laptop = new(Guid.NewGuid(), new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero));
    private readonly DataFolder _data = new();
    /// <summary>
    /// "allalin-" plus the first 12 hex digits of a new Guid, so each test instance gets a bucket
    /// of its own.
    /// </summary>
    private readonly string _bucket = "allalin-" + Guid.NewGuid().ToString("N")[..12];
    private EncryptedFileCredentialStore _vault = null!;
    private SharingGrantRepository _grants = null!;
    private BrokeredConnectionProviderSource _providers = null!;
    private ConnectionBroker _broker = null!;
    private Guid _connection;

    private static CancellationToken Token => TestContext.Current.CancellationToken;

    public async ValueTask InitializeAsync()
    {
        // Set before any AWS client is built, so the SDK does not try the EC2 instance metadata
        // service for credentials.
        Environment.SetEnvironmentVariable("AWS_EC2_METADATA_DISABLED", "true");
        // A new vault under a random 32-byte key, so nothing carries over between test instances.
        _vault = EncryptedFileCredentialStore.OpenOrCreate(Path.Combine(_data.Path, "credentials.vault"), RandomNumberGenerator.GetBytes(32));
        var connections = new ConnectionRepository(_data.Contexts);
        var (_, added) = await _data.WorkspaceWithAsync(Connection.Create(ProviderType.AmazonS3, "vault", ""));
        _connection = added[0].Id;
        // Names the Connection Reports, the name the first test expects back from
        // ListConnectionsAsync.
        await connections.UpdateDetailsAsync(_connection, "", "Reports", Token);
        var keys = new Dictionary<string, string>
        {
            ["AccessKey"] = "testing", ["SecretKey"] = "testing", ["Bucket"] = _bucket, ["ServiceUrl"] = "http://127.0.0.1:5000",
        };
        await _vault.SaveAsync(_connection, keys, Token);
        // A client built straight from the same keys creates the bucket, since the uploads below
        // need it to exist.
        using (var admin = Allalin.Providers.S3ProviderConfig.FromCredentials(
                   ProviderCredentials.Create(_connection, ProviderType.AmazonS3, "", keys)).CreateClient())
        {
            await admin.PutBucketAsync(_bucket, Token);
        }

        _grants = new SharingGrantRepository(_data.Contexts);
        _providers = new BrokeredConnectionProviderSource(connections, new SharedConnectionProviderFactory(
            new VaultConnectionProviderFactory(_vault, NullLogger<VaultConnectionProviderFactory>.Instance)));
        // A page size of 2 makes every listing of the five files span several pages.
        _broker = new ConnectionBroker(new SharingAuthorizer(_grants), _providers,
            new RepositoryBrokeredConnectionCatalog(connections), new ConnectionBrokerOptions { MaximumPageItems = 2 });
        // The uploads go through a provider lease and not through the broker, so they need no
        // grant.
        await using var lease = await _providers.LeaseAsync(_connection, Token);
        foreach (var name in new[] { "a.txt", "b.txt", "c.txt", "d.txt", "e.txt" })
            await lease.Provider.UploadAsync(new MemoryStream(Encoding.UTF8.GetBytes("file " + name)), name, cancellationToken: Token);
    }

    public async ValueTask DisposeAsync()
    {
        // The broker is shut down while the vault and data folder it works over still exist.
        await _broker.ShutDownAsync();
        _vault.Dispose();
        _data.Dispose();
    }

    [Fact]
    public async Task A_device_browses_page_by_page_and_downloads_what_it_was_given()
    {
        await GiveAsync(SharingRole.ReadOnly);
        var client = ClientOf(Laptop);

        var shared = Assert.Single(await client.ListConnectionsAsync(Token));
        Assert.Equal((_connection, "Reports", SharingRoles.ReadOnly), (shared.ConnectionId, shared.Name, shared.Permissions));
        // All five names in order show that the client keeps asking for pages until the listing
        // ends.
        Assert.Equal(["a.txt", "b.txt", "c.txt", "d.txt", "e.txt"], await NamesAsync(client));
        using var file = new MemoryStream();
        await client.DownloadAsync(_connection, "c.txt", file, cancellationToken: Token);
        Assert.Equal("file c.txt", Encoding.UTF8.GetString(file.ToArray()));
        // Read only: an upload is refused before it reaches the storage.
        await Assert.ThrowsAsync<SharingAccessDeniedException>(() =>
            client.UploadAsync(_connection, new MemoryStream([1]), "f.txt", 1, cancellationToken: Token));
    }

    [Fact]
    public async Task A_device_given_nothing_is_refused_and_one_given_less_loses_its_open_listing()
    {
        // With no grant at all, the very first listing request is refused.
        await Assert.ThrowsAsync<SharingAccessDeniedException>(() => NamesAsync(ClientOf(Laptop)));

        await GiveAsync(SharingRole.ReadOnly);
        await using var listing = ClientOf(Laptop).ListAsync(_connection, "", Token).GetAsyncEnumerator(Token);
        Assert.True(await listing.MoveNextAsync());
        // The open enumerator holds exactly one broker session.
        Assert.Single(_broker.Sessions);

        // Browsing alone is still allowed, but the session opened with downloads ends.
        await GiveAsync(SharingRole.Custom, SharingPermissions.Browse);
        await _broker.ReviewAccessAsync(Laptop.DeviceId, Token);

        Assert.Empty(_broker.Sessions);
        // Still succeeds: the first page of two items is already on the client, so the second item
        // needs no request.
        Assert.True(await listing.MoveNextAsync());
        // The next item needs page two, and that request meets the ended session.
        var ended = await Assert.ThrowsAsync<SharedConnectionException>(async () => await listing.MoveNextAsync());
        Assert.Equal(ConnectionBrokerStatus.SessionEnded, ended.Status);
    }

    /// <summary>
    /// Writes a Connection-scoped grant for Laptop; custom permissions matter only with
    /// SharingRole.Custom.
    /// </summary>
    private Task GiveAsync(SharingRole role, SharingPermissions custom = SharingPermissions.None)
        => _grants.ApplyAsync(Laptop, [new SharingGrantUpdate(SharingScope.Connection, _connection, role, custom)], Token);

    /// <summary>
    /// The transport calls HandleAsync in-process and copies its reply into an array, so no network
    /// is involved.
    /// </summary>
    private SharedConnectionClient ClientOf(SharingPeer peer) => new(
        async (operation, body, cancellationToken) => (await _broker.HandleAsync(peer, operation, body, cancellationToken)).ToArray(),
        ConnectionBrokerService.HealthShownBy);

    /// <summary>
    /// Enumerates the root listing to its end and keeps only the names.
    /// </summary>
    private async Task<List<string>> NamesAsync(SharedConnectionClient client)
    {
        var names = new List<string>();
        await foreach (var item in client.ListAsync(_connection, "", Token))
            names.Add(item.Name);
        return names;
    }
}
