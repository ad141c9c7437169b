namespace Allalin.Core;

/// Both grant levels for one Connection, read and written as a pair.
///
/// The pair is the unit of the sharing UI and of the configuration package: a Connection may be
/// shared while its workspace is shared with no one, or the other way round, so a caller that
/// wants both levels carries them as one decision.
public sealed record ConnectionSharingGrants(
    Guid ConnectionId,
    SharingGrant ConnectionGrant,
    SharingGrant WorkspaceGrant);
