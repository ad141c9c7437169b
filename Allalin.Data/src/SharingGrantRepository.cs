/*
 * Stores and reads per-device sharing grants through EF Core, where each grant row targets either
 * one connection or a whole workspace. The read methods resolve a connection's workspace first and
 * then fetch the grants for both scopes, so callers can see what a connection inherits from its
 * workspace. ApplyAsync and RemoveDeviceAsync change a device's rows and then raise GrantsChanged
 * with that device's id. ShareNewConnectionAsync copies a workspace's grants onto a newly added
 * connection as SameAsWorkspace rows. Every method opens and disposes its own context, so no
 * tracked entities carry over between calls.
 */
using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// The EF Core implementation of <see cref="ISharingGrantStore"/>.
/// </summary>
public class SharingGrantRepository : ISharingGrantStore, ISharingGrantChanges
{
	/// <summary>
	/// Each call creates a short-lived context from this factory, so the repository keeps no
	/// database state between calls.
	/// </summary>
	private readonly IDbContextFactory<AppDbContext> _contextFactory;
	/// <summary>
	/// Supplies the timestamp written onto created and changed grants, so tests can fix the clock.
	/// </summary>
	private readonly TimeProvider _time;

	public SharingGrantRepository(
		IDbContextFactory<AppDbContext> contextFactory,
		TimeProvider? time = null)
	{
		ArgumentNullException.ThrowIfNull(contextFactory);
		_contextFactory = contextFactory;
		// A null provider falls back to the system clock.
		_time = time ?? TimeProvider.System;
	}

	/// <inheritdoc/>
	public event EventHandler<Guid>? GrantsChanged;

	public virtual async Task<ConnectionSharingGrants?> FindGrantsAsync(
		Guid deviceId,
		Guid connectionId,
		CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();

		// A missing connection resolves no relevant workspace and therefore no workspace row.
		var workspaceId = await context.Connections
			.AsNoTracking()
			.Where(connection => connection.Id == connectionId)
			.Select(connection => (Guid?)connection.WorkspaceId)
			.FirstOrDefaultAsync(cancellationToken)
			.ConfigureAwait(false);
		// The projection to Guid? makes a missing connection come back as null rather than
		// Guid.Empty, so the two cases can be told apart here.
		if (workspaceId is not { } relevantWorkspaceId)
		{
			return null;
		}

		// Devices can have hundreds of connections. Narrow to the connection and workspace
		// once, then match duplicates by exact scope identifier in memory.
		var grants = await context.SharingGrants
			.AsNoTracking()
			.Where(grant =>
				grant.DeviceId == deviceId
				&& (grant.ConnectionId == connectionId
					|| grant.WorkspaceId == relevantWorkspaceId))
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);
		// Duplicates for one scope, such as rows from several pairing generations, are resolved by
		// taking whichever matching row the query returned first. A connection with neither kind
		// of row still gets a result with both slots empty.
		return new ConnectionSharingGrants(
			connectionId,
			grants.FirstOrDefault(grant => grant.ConnectionId == connectionId),
			grants.FirstOrDefault(grant => grant.WorkspaceId == relevantWorkspaceId));
	}

	/// <inheritdoc/>
	public virtual async Task<IReadOnlyList<ConnectionSharingGrants>> ListGrantsAsync(
		Guid deviceId,
		CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		var grants = await context.SharingGrants
			.AsNoTracking()
			.Where(grant => grant.DeviceId == deviceId)
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);
		// With no grants there is nothing to inherit, which also saves the connections query.
		if (grants.Count == 0)
		{
			return [];
		}

		// Query only rows this device might inherit rather than materializing every
		// connection that the foreign primary device can access.
		var workspaceIds = grants
			.Where(grant => grant.WorkspaceId is not null)
			.Select(grant => grant.WorkspaceId!.Value)
			.ToList();
		// The id lists are sent to the database as Contains filters. A connection is returned if
		// it is named directly or sits in any granted workspace.
		var connectionIds = grants
			.Where(grant => grant.ConnectionId is not null)
			.Select(grant => grant.ConnectionId!.Value)
			.ToList();
		var connections = await context.Connections
			.AsNoTracking()
			.Where(connection =>
				workspaceIds.Contains(connection.WorkspaceId)
				|| connectionIds.Contains(connection.Id))
			.Select(connection => new
			{
				connection.Id,
				connection.WorkspaceId,
			})
			.ToListAsync(cancellationToken)
			.ConfigureAwait(false);
		// One entry is produced per matched connection. For example, a single workspace grant
		// covering three connections gives three entries, each with an empty connection slot and
		// the same workspace row.
		return [.. connections.Select(connection => new ConnectionSharingGrants(
			connection.Id,
			grants.FirstOrDefault(grant => grant.ConnectionId == connection.Id),
			grants.FirstOrDefault(grant => grant.WorkspaceId == connection.WorkspaceId)))];
	}

	public virtual async Task<IReadOnlyList<SharingGrant>> ListForDeviceAsync(
		SharingPeer peer,
		CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		// Only the exact pairing generation is matched, so rows left from an earlier pairing of
		// the same device are excluded.
		var pairedAt = peer.PairedAtUtcTicks;
		return await context.SharingGrants.AsNoTracking()
			.Where(grant =>
				grant.DeviceId == peer.DeviceId
				&& grant.DevicePairedAtUtcTicks == pairedAt)
			.ToListAsync(cancellationToken).ConfigureAwait(false);
	}

	public virtual async Task<IReadOnlyList<SharingGrant>> ListForConnectionAsync(
		Guid connectionId,
		CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		var workspaceId = await context.Connections.AsNoTracking()
			.Where(connection => connection.Id == connectionId)
			.Select(connection => (Guid?)connection.WorkspaceId)
			.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
		// An unknown connection yields an empty list, not an error.
		if (workspaceId is null)
		{
			return [];
		}

		// Unlike FindGrantsAsync, no device filter is applied, so rows for every device and every
		// pairing are returned.
		return await context.SharingGrants.AsNoTracking()
			.Where(grant =>
				grant.ConnectionId == connectionId
				|| grant.WorkspaceId == workspaceId)
			.ToListAsync(cancellationToken).ConfigureAwait(false);
	}

	public virtual async Task<IReadOnlyList<SharingGrant>> ListAllAsync(
		CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		return await context.SharingGrants.AsNoTracking()
			.ToListAsync(cancellationToken).ConfigureAwait(false);
	}

	public virtual async Task<IReadOnlyDictionary<Guid, int>> CountRecipientsByConnectionAsync(
		CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		var grants = await context.SharingGrants.AsNoTracking()
			.ToListAsync(cancellationToken).ConfigureAwait(false);
		// Maps connection id to the number of devices whose effective permissions include Browse.
		// Connections with no such device are absent rather than mapped to zero.
		var counts = new Dictionary<Guid, int>();
		if (grants.Count == 0)
		{
			return counts;
		}

		// Every connection is loaded because workspace grants can reach connections that no grant
		// names directly.
		var connections = await context.Connections.AsNoTracking()
			.Select(connection => new { connection.Id, connection.WorkspaceId })
			.ToListAsync(cancellationToken).ConfigureAwait(false);
		foreach (var deviceGrants in grants.GroupBy(grant => grant.DeviceId))
		{
			// Recipient devices may have multiple pairing generations. Count a connection once.
			var pairedAt = deviceGrants.Max(grant => grant.DevicePairedAtUtcTicks);
			var peer = new SharingPeer(
				deviceGrants.Key,
				new DateTimeOffset(pairedAt, TimeSpan.Zero));
			foreach (var connection in connections)
			{
				var effective = SharingPolicy.EffectivePermissions(peer, new ConnectionSharingGrants(
					connection.Id,
					deviceGrants.FirstOrDefault(grant => grant.ConnectionId == connection.Id),
					deviceGrants.FirstOrDefault(
						grant => grant.WorkspaceId == connection.WorkspaceId)));
				if (SharingRoles.Grants(effective, SharingPermissions.Browse))
				{
					// GetValueOrDefault starts a new key at 0, so the first recipient stores 1.
					counts[connection.Id] = counts.GetValueOrDefault(connection.Id) + 1;
				}
			}
		}

		return counts;
	}

	/// <inheritdoc/>
	public virtual async Task ApplyAsync(
		SharingPeer peer,
		IReadOnlyCollection<SharingGrantUpdate> updates,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(updates);
		if (peer.DeviceId == Guid.Empty)
		{
			// Guid.Empty is rejected because it cannot identify a recipient device.
			throw new ArgumentException("Sharing permissions need a device.", nameof(peer));
		}

		await using var context = _contextFactory.CreateDbContext();
		// This query is tracked, so the removals and changes below are written by the single
		// SaveChangesAsync at the end.
		var existing = await context.SharingGrants
			.Where(grant => grant.DeviceId == peer.DeviceId)
			.ToListAsync(cancellationToken).ConfigureAwait(false);
		// Rows that AppliesTo rejects for this peer are staged for deletion before any update is
		// applied.
		foreach (var stale in existing.Where(grant => !grant.AppliesTo(peer)).ToList())
		{
			context.SharingGrants.Remove(stale);
		}

		var now = _time.GetUtcNow();
		foreach (var update in updates)
		{
			// Matching considers only rows that apply to this peer and uses scope plus scope id,
			// so each scope target has at most one live row.
			var row = existing.FirstOrDefault(
				grant => grant.AppliesTo(peer)
					&& grant.Scope == update.Scope
					&& grant.ScopeId == update.ScopeId);
			// This check runs inside the loop. If it throws, SaveChangesAsync is never reached and
			// the disposed context drops every staged change, including the stale removals and any
			// earlier updates.
			if (update.Scope == SharingScope.Workspace
				&& update.Role == SharingRole.SameAsWorkspace)
			{
				throw new ArgumentException(
					"Only a Connection can follow its Workspace.",
					nameof(updates));
			}
			// A null role and NoAccess both mean that no row is wanted. An update that has no matching
			// row is skipped.
			if (update.Role is null or SharingRole.NoAccess)
			{
				if (row is not null)
				{
					context.SharingGrants.Remove(row);
				}
				continue;
			}

			var role = update.Role.Value;
			if (row is null)
			{
				// The new row is also added to existing, so a later update in the same batch with
				// the same scope and id changes this row instead of creating a second one.
				var created = SharingGrant.Create(
					peer,
					update.Scope,
					update.ScopeId,
					role,
					update.CustomPermissions,
					now);
				context.SharingGrants.Add(created);
				existing.Add(created);
			}
			else
			{
				row.Change(role, update.CustomPermissions, now);
			}
		}

		// Subscribers are notified only after the save succeeds, with the peer's device id as the
		// event argument.
		await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		GrantsChanged?.Invoke(this, peer.DeviceId);
	}

	public virtual async Task<IReadOnlyList<SharingGrant>> ListForWorkspaceAsync(
		Guid workspaceId,
		CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		var connectionIds = await context.Connections.AsNoTracking()
			.Where(connection => connection.WorkspaceId == workspaceId)
			.Select(connection => connection.Id)
			.ToListAsync(cancellationToken).ConfigureAwait(false);
		// This returns the workspace-scope rows plus the connection-scope rows for any connection
		// currently in the workspace, across every device.
		return await context.SharingGrants.AsNoTracking()
			.Where(grant =>
				grant.WorkspaceId == workspaceId
				|| (grant.ConnectionId != null && connectionIds.Contains(grant.ConnectionId.Value)))
			.ToListAsync(cancellationToken).ConfigureAwait(false);
	}

	public virtual async Task<bool?> FindSharesNewConnectionsAsync(
		Guid workspaceId,
		CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		// Casting to bool? gives null for an unknown workspace, which keeps it apart from a
		// workspace whose flag is false.
		return await context.Workspaces.AsNoTracking()
			.Where(workspace => workspace.Id == workspaceId)
			.Select(workspace => (bool?)workspace.SharesNewConnections)
			.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
	}

	public virtual async Task<bool> SetSharesNewConnectionsAsync(
		Guid workspaceId,
		bool enabled,
		CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		// The workspace is loaded with tracking so that ShareNewConnections is persisted by the
		// following save.
		var workspace = await context.Workspaces
			.FirstOrDefaultAsync(candidate => candidate.Id == workspaceId, cancellationToken)
			.ConfigureAwait(false);
		if (workspace is null)
		{
			return false;
		}
		workspace.ShareNewConnections(enabled);
		await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		return true;
	}

	/// <inheritdoc/>
	public virtual async Task<IReadOnlyList<SharingPeer>> ShareNewConnectionAsync(
		Guid connectionId,
		CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		var owner = await context.Connections.AsNoTracking()
			.Where(candidate => candidate.Id == connectionId)
			.Join(
				context.Workspaces.AsNoTracking(),
				candidate => candidate.WorkspaceId,
				workspace => workspace.Id,
				(candidate, workspace) => new
				{
					workspace.Id,
					workspace.SharesNewConnections,
				})
			.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
		// This returns an empty list when the connection is missing, when it has no workspace row,
		// or when the workspace has sharing of new connections turned off.
		if (owner is not { SharesNewConnections: true })
		{
			return [];
		}
		var grants = await context.SharingGrants.AsNoTracking()
			.Where(grant => grant.WorkspaceId == owner.Id && grant.Role != SharingRole.NoAccess)
			.ToListAsync(cancellationToken).ConfigureAwait(false);
		// These are device ids from every pairing that already hold a row for this connection.
		var alreadyGranted = await context.SharingGrants.AsNoTracking()
			.Where(grant => grant.ConnectionId == connectionId)
			.Select(grant => grant.DeviceId)
			.ToListAsync(cancellationToken).ConfigureAwait(false);
		var now = _time.GetUtcNow();
		var peers = new List<SharingPeer>();
		// Devices that already hold a connection-scope row for this connection, from any pairing,
		// are skipped. A manual or earlier grant is never replaced by SameAsWorkspace.
		foreach (var grant in grants.Where(grant => !alreadyGranted.Contains(grant.DeviceId)))
		{
			var peer = new SharingPeer(
				grant.DeviceId,
				new DateTimeOffset(grant.DevicePairedAtUtcTicks, TimeSpan.Zero));
			context.SharingGrants.Add(SharingGrant.Create(
				peer,
				SharingScope.Connection,
				connectionId,
				SharingRole.SameAsWorkspace,
				SharingPermissions.None,
				now));
			peers.Add(peer);
		}
		// The save is skipped when no rows were added.
		if (peers.Count > 0)
		{
			await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		}
		return peers;
	}

	public virtual async Task<int> RemoveDeviceAsync(
		Guid deviceId,
		CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		// ExecuteDeleteAsync deletes in the database directly, across every pairing, without
		// loading the rows, and returns the number of rows deleted.
		var removed = await context.SharingGrants
			.Where(grant => grant.DeviceId == deviceId)
			.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		// The event is raised even when no row was deleted.
		GrantsChanged?.Invoke(this, deviceId);
		return removed;
	}
}
