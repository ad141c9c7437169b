using System.Collections.Generic;

namespace Allalin.UI;

/// <summary>
/// Connections others have shared with this vault.
/// </summary>
public sealed record SharedWithMe(
    IReadOnlyList<Allalin.Core.SharedConnectionReference> Connections,
    int InvitationsWaiting);
