namespace Allalin.Core;

/// <summary>
/// One peer's use of one shared Connection: when that peer's computer last gave an hour, of
/// its own clock, that this one was used on it.
/// </summary>
/// <remarks>
/// Each row keeps the latest hour one paired device gave a Connection, tied to the pairing
/// that gave it.
/// </remarks>
public sealed class SharedConnectionAccess
{
    private SharedConnectionAccess() { }

    public static SharedConnectionAccess Create(SharingPeer peer, Guid connectionId, DateTimeOffset accessedAt)
    {
        // An empty device id could never match a peer in AppliesTo or Record, so the row would be
        // orphaned.
        if (peer.DeviceId == Guid.Empty)
        {
            throw new ArgumentException("A shared Connection's use needs the device that used it.", nameof(peer));
        }

        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("A shared Connection's use needs the Connection.", nameof(connectionId));
        }

        // A version 7 Guid starts with a timestamp, so ids sort roughly in the order rows were
        // created.
        return new SharedConnectionAccess
        {
            Id = Guid.CreateVersion7(),
            DeviceId = peer.DeviceId,
            DevicePairedAtUtcTicks = peer.PairedAtUtcTicks,
            ConnectionId = connectionId,
            LastAccessedAtUtcTicks = accessedAt.UtcTicks,
        };
    }

    public Guid Id { get; private set; }

    /// <remarks>
    /// The peer's device identity rather than the pairing row, because it is what a pairing
    /// that is made again is still the same computer by.
    /// </remarks>
    public Guid DeviceId { get; private set; }

    /// <summary>
    /// The pairing this row's hour belongs to, so a device that is unpaired and paired again
    /// does not carry over a use its previous pairing gave a Connection.
    /// </summary>
    public long DevicePairedAtUtcTicks { get; private set; }

    public Guid ConnectionId { get; private set; }

    public long LastAccessedAtUtcTicks { get; private set; }

    /// <summary>
    /// Ticks are stored as UTC, so the value is rebuilt with a zero offset.
    /// </summary>
    public DateTimeOffset LastAccessedAt => new(LastAccessedAtUtcTicks, TimeSpan.Zero);

    /// <summary>Whether this is the use a peer's present pairing with this device recorded.</summary>
    public bool AppliesTo(SharingPeer peer)
        => DeviceId == peer.DeviceId && DevicePairedAtUtcTicks == peer.PairedAtUtcTicks;

    /// <summary>
    /// Records an hour given to this Connection, and reports whether the stored use differed,
    /// which is what tells a caller a change needs pushing to the peers who share it.
    /// </summary>
    /// <remarks>
    /// An hour from a pairing that is not the one this row's hour belongs to replaces it
    /// unconditionally. Within one pairing the use only goes forward, because the use is the
    /// latest hour this Connection was used.
    /// </remarks>
    public bool Record(SharingPeer peer, DateTimeOffset accessedAt)
    {
        if (peer.DeviceId != DeviceId)
        {
            throw new ArgumentException("A use is recorded only for the device it belongs to.", nameof(peer));
        }

        // A new pairing overrides even an earlier hour, because the old pairing's hour must not
        // survive into the new one.
        if (peer.PairedAtUtcTicks != DevicePairedAtUtcTicks)
        {
            DevicePairedAtUtcTicks = peer.PairedAtUtcTicks;
            LastAccessedAtUtcTicks = accessedAt.UtcTicks;
            return true;
        }

        // An equal hour reports no change, so a repeated report from the peer does not push an
        // update again.
        if (accessedAt.UtcTicks <= LastAccessedAtUtcTicks)
        {
            return false;
        }

        LastAccessedAtUtcTicks = accessedAt.UtcTicks;
        return true;
    }

    public override string ToString()
        => $"SharedConnectionAccess {{ Id = {Id}, LastAccessedAtUtcTicks = {LastAccessedAtUtcTicks} }}";
}
