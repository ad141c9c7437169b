namespace Allalin.Core;

/// <summary>
/// One device's access to one Workspace or Connection that its owner shared with it.
/// </summary>
/// <remarks>
/// A Connection left on <see cref="SharingRole.SameAsWorkspace"/> follows its Workspace until the
/// owner sets access for that Connection themselves.
/// </remarks>
public sealed class SharingGrant
{
    SharingGrant()
    {
    }

    /// <summary>Gives <paramref name="peer"/> access to a Workspace or Connection with an initial <paramref name="role"/> (<see cref="SharingRole.Custom"/> takes its access from <paramref name="custom"/>).</summary>
    public static SharingGrant Create(SharingPeer peer, SharingScope scope, Guid scopeId, SharingRole role, SharingPermissions custom, DateTimeOffset now)
    {
        // A device id alone is not enough: a grant also records when the device was paired, so
        // re-pairing the same device leaves older grants no longer applying to it.
        if (peer.DeviceId == Guid.Empty) throw new ArgumentException("A sharing grant needs a device.", nameof(peer));
        if (scopeId == Guid.Empty) throw new ArgumentException("A sharing grant needs a Workspace or Connection.", nameof(scopeId));
        if (!Enum.IsDefined(scope)) throw new ArgumentOutOfRangeException(nameof(scope), scope, "Unknown sharing scope.");
        // A Workspace grant has no Workspace above it to follow, so SameAsWorkspace is refused
        // here before Change repeats the same check.
        if (scope == SharingScope.Workspace && role == SharingRole.SameAsWorkspace) throw new ArgumentException("Only a Connection can follow its Workspace.", nameof(role));

        var grant = new SharingGrant
        {
            Id = Guid.CreateVersion7(),
            DeviceId = peer.DeviceId,
            DevicePairedAtUtcTicks = peer.PairedAtUtcTicks,
            WorkspaceId = scope == SharingScope.Workspace ? scopeId : null,
            ConnectionId = scope == SharingScope.Connection ? scopeId : null,
        };
        // Role and access are set through Change, so a new grant follows the same rules as an
        // edited one.
        grant.Change(role, custom, now);
        return grant;
    }

    public Guid Id { get; private set; }
    public Guid DeviceId { get; private set; }
    public long DevicePairedAtUtcTicks { get; private set; }
    /// <summary>
    /// Exactly one of WorkspaceId and ConnectionId is set; Scope and ScopeId rely on that.
    /// </summary>
    public Guid? WorkspaceId { get; private set; }
    public Guid? ConnectionId { get; private set; }
    public SharingRole Role { get; private set; }

    /// <summary>What a device granted this Role actually gets (<see cref="SharingRole.Custom"/> reports its custom access).</summary>
    public SharingPermissions Permissions { get; private set; }

    public long UpdatedAtUtcTicks { get; private set; }

    /// <summary>Whether this grant is for a whole Workspace or one Connection.</summary>
    public SharingScope Scope => ConnectionId is not null ? SharingScope.Connection : SharingScope.Workspace;

    /// <summary>The Grant's Workspace or Connection, whichever it is for.</summary>
    public Guid ScopeId => ConnectionId ?? WorkspaceId ?? Guid.Empty;

    /// <summary>Whether this grant is still about <paramref name="peer"/>, which must be a peer this device has paired with.</summary>
    public bool AppliesTo(SharingPeer peer) => DeviceId == peer.DeviceId && DevicePairedAtUtcTicks == peer.PairedAtUtcTicks;

    /// <summary>Whether a Connection follows its Workspace until the owner sets access for it.</summary>
    public bool FollowsWorkspace => Role == SharingRole.SameAsWorkspace;

    /// <summary>Changes what <see cref="Role"/>'s access is, applying it now.</summary>
    public void Change(SharingRole role, SharingPermissions custom, DateTimeOffset now)
    {
        if (!Enum.IsDefined(role)) throw new ArgumentOutOfRangeException(nameof(role), role, "Unknown sharing role.");
        if (role == SharingRole.SameAsWorkspace && ConnectionId is null)
        {
            throw new ArgumentException("Only a Connection can follow its Workspace.", nameof(role));
        }

        Permissions = SharingRoles.PermissionsOf(role, custom);
        // A Custom role whose access normalizes to nothing is stored as NoAccess, so Role never
        // claims Custom without granting something.
        Role = role == SharingRole.Custom && Permissions == SharingPermissions.None ? SharingRole.NoAccess : role;
        // Only UTC ticks are kept, so the offset of now does not matter.
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    public override string ToString() => $"SharingGrant {{ Id = {Id}, Scope = {Scope}, Role = {Role}, Permissions = {Permissions} }}";
}
