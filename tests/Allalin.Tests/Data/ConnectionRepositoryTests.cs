/*
 * Tests ConnectionRepository on a migrated database. The cases add, rename, list and remove a
 * workspace with its connections, keep a local folder and a drive choice per connection, and
 * rewrite workspace positions. Each test builds its one workspace through DataFolder.
 */
using Allalin.Core;
using Allalin.Data;
using Xunit;

namespace Allalin.Tests.Data;

/// <summary>Workspaces and Connections as ConnectionRepository keeps them, within the Free plan's one Workspace.</summary>
[Collection(DataCollection.Name)]
public sealed class ConnectionRepositoryTests : IDisposable
{
    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    private ConnectionRepository Repository => new(_data.Contexts);

    [Fact]
    public async Task A_workspace_and_its_connections_are_kept_listed_in_order_and_removed_together()
    {
        // The connections are added in an order that differs from the order in which they are
        // expected to be listed below.
        var (workspace, _) = await _data.WorkspaceWithAsync(
            DataFolder.Sftp("/b"),
            Connection.Create(ProviderType.AmazonS3, "vault:s3", "/a"),
            DataFolder.Sftp("/a"));
        Assert.Equal(workspace, await Repository.FindFirstWorkspaceIdAsync());
        Assert.True(await Repository.RenameWorkspaceAsync(workspace, "Projects"));

        // Restarting reopens the same folder, so the rename and the connections are read back from
        // the file and not from a live context.
        _data.Restart();

        var listed = await Repository.ListConnectionsAsync();
        Assert.Equal(
            [(ProviderType.AmazonS3, "/a"), (ProviderType.Sftp, "/a"), (ProviderType.Sftp, "/b")],
            listed.Select(connection => (connection.ProviderType, connection.RootPath)));
        Assert.All(listed, connection => Assert.Equal("Projects", connection.WorkspaceName));
        Assert.Equal(new WorkspaceSummary(workspace, "Projects", 3), Assert.Single(await Repository.ListWorkspacesAsync()));

        Assert.True(await Repository.RemoveConnectionAsync(listed[0].Id));
        // Removing the same id a second time returns false rather than throwing.
        Assert.False(await Repository.RemoveConnectionAsync(listed[0].Id));

        // Removing the workspace returns the ids of the connections it still held, here the two
        // left after the first removal. A second removal returns null.
        var removed = await Repository.RemoveWorkspaceAsync(workspace);
        Assert.Equal(listed.Skip(1).Select(connection => connection.Id).Order(), removed!.Order());
        Assert.Empty(await Repository.ListConnectionsAsync());
        Assert.Null(await Repository.FindFirstWorkspaceIdAsync());
        Assert.Null(await Repository.RemoveWorkspaceAsync(workspace));
    }

    [Fact]
    public async Task A_connection_keeps_its_local_folder_and_drive_choice_for_sync_and_mounting()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp("/home"), DataFolder.Sftp("/srv"));

        await Repository.UpdateLocalFolderAsync(connections[0].Id, "/tmp/home");
        await Repository.UpdateDetailsAsync(connections[1].Id, "/srv/www", "Web", mountAsDrive: true);

        // Only the connection given a local folder is listed as syncable. Only the one with
        // mountAsDrive set is listed for mounting, with its new root path and name.
        var syncable = Assert.Single(await Repository.ListSyncableConnectionsAsync());
        Assert.Equal((connections[0].Id, "/tmp/home"), (syncable.Id, syncable.LocalFolderPath));
        Assert.Equal(
            new MountableConnection(connections[1].Id, ProviderType.Sftp, "/srv/www", "Web"),
            Assert.Single(await Repository.ListMountedConnectionsAsync()));
    }

    [Fact]
    public async Task Reordering_rewrites_positions_from_zero_skips_unknown_ids_and_says_when_nothing_moved()
    {
        var (workspace, _) = await _data.WorkspaceWithAsync();
        // A position left with a gap before it, as removed Workspaces leave it.
        await using (var context = await _data.Contexts.CreateDbContextAsync())
        {
            (await context.Workspaces.FindAsync(workspace))!.MoveTo(3);
            await context.SaveChangesAsync();
        }

        // The unknown id is skipped and the workspace lands at position 0, moving it from 3, so
        // the call returns true. The same order again moves nothing and returns false.
        Assert.True(await Repository.ReorderWorkspacesAsync([Guid.NewGuid(), workspace]));
        Assert.False(await Repository.ReorderWorkspacesAsync([workspace]));

        await using var check = await _data.Contexts.CreateDbContextAsync();
        Assert.Equal(0, (await check.Workspaces.FindAsync(workspace))!.SortOrder);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Reordering_refuses_an_empty_id_or_a_workspace_placed_twice(bool empty)
    {
        var (workspace, _) = await _data.WorkspaceWithAsync();

        // Guid.Empty and a repeated id must each throw ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            Repository.ReorderWorkspacesAsync(empty ? [Guid.Empty] : [workspace, workspace]));
    }
}
