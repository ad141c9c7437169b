using Allalin.Core;

namespace Allalin.UI;

/// <summary>One device a shared item is reachable from, flattened for the dialog.</summary>
public sealed record SharedRecipient(
    Guid DeviceId,
    string? DeviceName,
    SharingRole Role,
    SharingPermissions Permissions,
    SharedRecipientStatus Status,
    DateTimeOffset? LastAccessedAt,
    bool InUse,
    int ConnectionCount = 1
);
