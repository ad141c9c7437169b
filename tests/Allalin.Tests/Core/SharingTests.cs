/*
 * Tests SharingAuthorizer against an in-memory grant store that holds, for one peer, a connection
 * grant on Photos and one on Backups, each paired with the same workspace grant. The cases check
 * which operations each role allows and how SameAsWorkspace defers to the workspace grant. They
 * also check what a copy or a move between connections needs from the source, that a re-paired
 * peer sees none of its earlier grants, and how custom permissions are normalised.
 */
using Allalin.Core;
using Xunit;

namespace Allalin.Tests.Core;

public class SharingAuthorizerTests
{
    private static readonly DateTimeOffset Now = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The peer counts as paired one day before Now, and every grant is created at Now.
    /// </summary>
    private static readonly SharingPeer Peer = new(Guid.NewGuid(), Now.AddDays(-1));
    private static readonly Guid Photos = Guid.NewGuid();
    private static readonly Guid Backups = Guid.NewGuid();
    private static readonly Guid Workspace = Guid.NewGuid();

    /// <summary>The grants a paired device holds, as the repository would hand them over.</summary>
    private sealed class Grants : ISharingGrantStore
    {
        public Dictionary<Guid, ConnectionSharingGrants> ByConnection { get; } = [];

        /// <summary>
        /// The lookup uses the connection id alone and ignores the device id, so any check on which
        /// pairing a grant belongs to has to happen in the authorizer.
        /// </summary>
        public Task<ConnectionSharingGrants?> FindGrantsAsync(Guid deviceId, Guid connectionId, CancellationToken cancellationToken = default) =>
            Task.FromResult(ByConnection.GetValueOrDefault(connectionId));

        public Task<IReadOnlyList<ConnectionSharingGrants>> ListGrantsAsync(Guid deviceId, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<ConnectionSharingGrants>>([.. ByConnection.Values]);
    }

    /// <summary>
    /// Both connection grants share one workspace grant whose role defaults to ReadWrite, and no
    /// grant gets custom permissions.
    /// </summary>
    private static SharingAuthorizer AuthorizerWith(SharingRole photos, SharingRole backups, SharingRole workspace = SharingRole.ReadWrite)
    {
        var store = new Grants();
        var workspaceGrant = SharingGrant.Create(Peer, SharingScope.Workspace, Workspace, workspace, SharingPermissions.None, Now);
        store.ByConnection[Photos] = new(Photos, SharingGrant.Create(Peer, SharingScope.Connection, Photos, photos, SharingPermissions.None, Now), workspaceGrant);
        store.ByConnection[Backups] = new(Backups, SharingGrant.Create(Peer, SharingScope.Connection, Backups, backups, SharingPermissions.None, Now), workspaceGrant);
        return new SharingAuthorizer(store);
    }

    [Theory]
    [InlineData(SharingOperation.Download, false, true)]
    [InlineData(SharingOperation.Browse, false, true)]
    [InlineData(SharingOperation.Upload, false, false)]
    [InlineData(SharingOperation.Delete, false, false)]
    public async Task A_read_only_connection_allows_reading_only(SharingOperation operation, bool replaces, bool allowed)
    {
        var authorizer = AuthorizerWith(SharingRole.ReadOnly, SharingRole.NoAccess);

        var request = new SharingAccessRequest(operation, Photos, replacesExisting: replaces);

        Assert.Equal(allowed, await authorizer.IsAllowedAsync(Peer, request, TestContext.Current.CancellationToken));
    }

    [Theory]
    [InlineData(SharingRole.ReadWrite, true)]
    [InlineData(SharingRole.ReadOnly, false)]
    public async Task A_connection_that_follows_its_workspace_takes_the_workspace_grant(SharingRole workspace, bool mayUpload)
    {
        // Photos follows its workspace, so whether an upload is allowed depends on the workspace
        // role: ReadWrite allows it and ReadOnly refuses it.
        var authorizer = AuthorizerWith(SharingRole.SameAsWorkspace, SharingRole.NoAccess, workspace);

        var upload = new SharingAccessRequest(SharingOperation.Upload, Photos);

        Assert.Equal(mayUpload, await authorizer.IsAllowedAsync(Peer, upload, TestContext.Current.CancellationToken));
    }

    [Theory]
    [InlineData(SharingOperation.Copy, SharingRole.ReadOnly, true)]
    [InlineData(SharingOperation.Move, SharingRole.ReadOnly, false)]
    [InlineData(SharingOperation.Move, SharingRole.ReadWrite, true)]
    public async Task Between_connections_the_source_needs_delete_only_for_a_move(SharingOperation operation, SharingRole source, bool allowed)
    {
        // Backups is ReadWrite, so the target never blocks and only the source role matters: a
        // ReadOnly source passes a copy but fails a move.
        var authorizer = AuthorizerWith(source, SharingRole.ReadWrite);

        var request = new SharingAccessRequest(operation, Photos, targetConnectionId: Backups);

        Assert.Equal(allowed, await authorizer.IsAllowedAsync(Peer, request, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task A_device_paired_again_loses_the_grants_of_its_earlier_pairing()
    {
        var authorizer = AuthorizerWith(SharingRole.ReadWrite, SharingRole.ReadWrite);
        // Only PairedAt changes, to Now. The store still hands back the same grants, yet both
        // PermissionsAsync and SharedConnectionsAsync are expected to give nothing.
        var repaired = Peer with { PairedAt = Now };

        Assert.Equal(SharingPermissions.None, await authorizer.PermissionsAsync(repaired, Photos, TestContext.Current.CancellationToken));
        Assert.Empty(await authorizer.SharedConnectionsAsync(repaired, TestContext.Current.CancellationToken));
    }

    [Fact]
    public void Custom_access_always_includes_browsing_and_an_empty_one_is_no_access()
    {
        // Asking for Upload alone yields Browse plus Upload. Changing the grant to Custom with no
        // permissions then turns its role into NoAccess.
        var grant = SharingGrant.Create(Peer, SharingScope.Connection, Photos, SharingRole.Custom, SharingPermissions.Upload, Now);
        Assert.Equal(SharingPermissions.Browse | SharingPermissions.Upload, grant.Permissions);

        grant.Change(SharingRole.Custom, SharingPermissions.None, Now);
        Assert.Equal(SharingRole.NoAccess, grant.Role);
    }
}
