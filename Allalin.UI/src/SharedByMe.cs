using System;
using System.Collections.Generic;

namespace Allalin.UI;

/// <summary>
/// One local thing and the peers it is shared out to — the reverse view of a share.
/// </summary>
public sealed record SharedByMeResource(
    SharedResourceKind Kind,
    Guid Id,
    string Name,
    Allalin.Core.ProviderType? ProviderType,
    IReadOnlyList<SharedRecipient> Recipients);

/// <summary>
/// The shared-out listing. The flag lets the screen tell a failed peer read apart from items that
/// simply have no recipients.
/// </summary>
public sealed record SharedByMe(
    IReadOnlyList<SharedByMeResource> Resources,
    // Set when the peer list could not be read.
    bool RecipientsUnreadable);
