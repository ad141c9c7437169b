/*
 * Exercises the sharing repositories against a per-test database: grants this device gives a peer,
 * invitations it issues, shared-connection references it receives from another device, and the
 * peer accesses it records. Each test builds its workspace and connections through DataFolder,
 * puts a repository over its Contexts, and checks results only through that repository's own
 * queries. Timestamps come from a ManualClock fixed at Now, so the stored times are predictable.
 * Membership of the DataCollection collection keeps xunit from running these tests in parallel
 * with other classes in that collection.
 */
using Allalin.Core;
using Allalin.Data;
using Xunit;

namespace Allalin.Tests.Data;

/// <summary>What this device keeps about sharing: grants it gives, invitations it sends, references it receives, uses it records.</summary>
[Collection(DataCollection.Name)]
public sealed class SharingTests : IDisposable
{
    /// <summary>
    /// Fixed instant every test measures from; ManualClock instances start here so stored times can
    /// be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The peer shared by every test in the class, paired one day before Now; its device id is
    /// random per run, which is enough because each test has its own DataFolder.
    /// </summary>
    private static readonly SharingPeer Peer = new(Guid.NewGuid(), Now.AddDays(-1));

    /// <summary>
    /// xunit builds a new instance for each test, so every test gets its own data folder and
    /// nothing carries over between tests.
    /// </summary>
    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task A_connection_that_follows_its_workspace_gets_the_workspace_grant_until_it_is_taken_away()
    {
        // One SFTP connection inside a new workspace; the tuple gives the workspace id and the
        // created connections.
        var (workspace, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        var connection = connections[0].Id;
        var grants = new SharingGrantRepository(_data.Contexts, new ManualClock(Now));
        // Collects the device id of each GrantsChanged event, raised through the
        // ISharingGrantChanges interface the repository implements.
        var changedFor = new List<Guid>();
        ((ISharingGrantChanges)grants).GrantsChanged += (_, device) => changedFor.Add(device);

        // A single ApplyAsync carrying two updates: a ReadOnly grant on the workspace, and the
        // connection set to follow whatever the workspace grants.
        await grants.ApplyAsync(Peer,
        [
            new SharingGrantUpdate(SharingScope.Workspace, workspace, SharingRole.ReadOnly),
            new SharingGrantUpdate(SharingScope.Connection, connection, SharingRole.SameAsWorkspace),
        ]);

        // The connection's grants resolve to the workspace's ReadOnly permissions, so
        // SameAsWorkspace inherits rather than granting nothing.
        Assert.Equal(SharingRoles.ReadOnly, SharingPolicy.EffectivePermissions(Peer, await grants.FindGrantsAsync(Peer.DeviceId, connection)));
        // The recipient count is keyed by connection id and counts the peer through its inherited
        // grant.
        Assert.Equal(1, (await grants.CountRecipientsByConnectionAsync())[connection]);
        // Two updates in one call raise GrantsChanged once, for the peer's device.
        Assert.Equal([Peer.DeviceId], changedFor);

        // NoAccess on the connection replaces following the workspace, while the workspace grant
        // itself stays.
        await grants.ApplyAsync(Peer, [new SharingGrantUpdate(SharingScope.Connection, connection, SharingRole.NoAccess)]);

        Assert.Equal(SharingPermissions.None, SharingPolicy.EffectivePermissions(Peer, await grants.FindGrantsAsync(Peer.DeviceId, connection)));
        // A connection with no recipients is left out of the dictionary rather than listed with
        // zero.
        Assert.Empty(await grants.CountRecipientsByConnectionAsync());
    }

    [Fact]
    public async Task Grants_from_an_earlier_pairing_are_dropped_and_a_removed_connection_takes_its_grants_along()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp(), DataFolder.Sftp("/b"));
        var grants = new SharingGrantRepository(_data.Contexts, new ManualClock(Now));
        // The same device paired again at Now, later than Peer's PairedAt.
        var repaired = Peer with { PairedAt = Now };

        await grants.ApplyAsync(Peer, [new SharingGrantUpdate(SharingScope.Connection, connections[0].Id, SharingRole.ReadWrite)]);
        await grants.ApplyAsync(repaired, [new SharingGrantUpdate(SharingScope.Connection, connections[1].Id, SharingRole.ReadOnly)]);
        // Applying under the newer pairing drops the ReadWrite grant made under the earlier one,
        // so only the second connection's grant remains.
        Assert.Equal(connections[1].Id, Assert.Single(await grants.ListAllAsync()).ConnectionId);

        // Removing a connection through ConnectionRepository also removes its grants, as the grant
        // repository's listing then shows.
        await new ConnectionRepository(_data.Contexts).RemoveConnectionAsync(connections[1].Id);
        Assert.Empty(await grants.ListAllAsync());
    }

    [Fact]
    public async Task Only_a_connection_can_follow_its_workspace()
    {
        var (workspace, _) = await _data.WorkspaceWithAsync();
        // No clock is passed here; the update is expected to be refused.
        var grants = new SharingGrantRepository(_data.Contexts);

        // SameAsWorkspace is accepted only for connection scope; on a workspace it raises
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            grants.ApplyAsync(Peer, [new SharingGrantUpdate(SharingScope.Workspace, workspace, SharingRole.SameAsWorkspace)]));
    }

    [Fact]
    public async Task An_invitation_is_issued_once_delivered_and_answered_once()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        var invitations = new SharingInvitationRepository(_data.Contexts, new ManualClock(Now));

        // Issuing again for the same peer and connection, even with other permissions, returns the
        // invitation already issued, so only one is pending.
        var issued = await invitations.IssueAsync(Peer, connections[0].Id, SharingRoles.ReadOnly);
        var again = await invitations.IssueAsync(Peer, connections[0].Id, SharingPermissions.Download);
        Assert.Equal(issued.Id, again.Id);
        Assert.Equal(issued.Id, Assert.Single(await invitations.ListPendingAsync()).Id);

        // MarkDeliveredAsync takes the invitation returned by the second issue, which is the same
        // record.
        Assert.True(await invitations.MarkDeliveredAsync(again));
        // The first answer is recorded and returns true; a later answer returns false and leaves
        // the state Accepted.
        Assert.True(await invitations.RecordAnswerAsync(issued.Id, SharingInvitationAnswer.Accepted));
        Assert.False(await invitations.RecordAnswerAsync(issued.Id, SharingInvitationAnswer.Declined));
        Assert.Equal(SharingInvitationState.Accepted, (await invitations.FindAsync(Peer.DeviceId, connections[0].Id))!.State);

        // RemoveDeviceAsync returns how many invitations it removed for the device.
        Assert.Equal(1, await invitations.RemoveDeviceAsync(Peer.DeviceId));
        Assert.Empty(await invitations.ListAllAsync());
    }

    [Fact]
    public async Task A_shared_connection_received_from_another_device_is_kept_refreshed_withdrawn_and_forgotten_with_its_owner()
    {
        // No workspace is needed, because references describe a connection owned by the other
        // device.
        var references = new SharedConnectionReferenceRepository(_data.Contexts);
        var invitation = new SharingInvitationMessage(Guid.NewGuid(), "Photos", ProviderType.Sftp, SharingRoles.ReadOnly);

        // Receiving the same invitation a minute later reports Repeated and adds no second
        // reference.
        var first = await references.ReceiveAsync(Peer, "Laptop", invitation, Now);
        var repeated = await references.ReceiveAsync(Peer, "Laptop", invitation, Now.AddMinutes(1));
        Assert.Equal(SharedConnectionReceipt.Offered, first.Receipt);
        Assert.Equal(SharedConnectionReceipt.Repeated, repeated.Receipt);
        Assert.Equal(first.Reference.Id, Assert.Single(await references.ListAsync()).Id);

        // The withdrawal reports the state held before it; the reference stays listed, now
        // Withdrawn.
        var withdrawal = await references.WithdrawAsync(Peer.DeviceId, invitation.ConnectionId, Now.AddMinutes(2));
        Assert.Equal(SharedConnectionReferenceState.Invited, withdrawal!.Previous);
        Assert.Equal(SharedConnectionReferenceState.Withdrawn, Assert.Single(await references.ListAsync()).State);

        // Removing the owning device deletes its references and returns the count, one here.
        Assert.Equal(1, await references.RemoveOwnerAsync(Peer.DeviceId));
        Assert.Empty(await references.ListAsync());
    }

    [Fact]
    public async Task A_peers_use_of_a_connection_is_recorded_only_when_it_moves_forward_and_only_for_a_stored_connection()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        var accesses = new SharedConnectionAccessRepository(_data.Contexts);
        var changes = 0;
        // Counts Changed events, which should match the number of records that were actually
        // written.
        accesses.Changed += (_, _) => changes++;

        // The first record is written; the same time again is not; a later time is; an id with no
        // stored connection is refused.
        Assert.True(await accesses.RecordAsync(Peer, connections[0].Id, Now));
        Assert.False(await accesses.RecordAsync(Peer, connections[0].Id, Now));
        Assert.True(await accesses.RecordAsync(Peer, connections[0].Id, Now.AddHours(1)));
        Assert.False(await accesses.RecordAsync(Peer, Guid.NewGuid(), Now));

        // The stored time is the latest one recorded, and the two changes match the two calls that
        // returned true.
        Assert.Equal(Now.AddHours(1), Assert.Single(await accesses.ListAsync()).LastAccessedAt);
        Assert.Equal(2, changes);
        Assert.Equal(1, await accesses.RemoveDeviceAsync(Peer.DeviceId));
    }
}
