using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// One usable connection profile: both backends accept calls for it concurrently (its token is admitted
/// by the connect coordinator) and it is in its folder's workspace. Not the connect *progress* — a
/// Connecting target stays inert until it settles.
/// </summary>
public sealed record ActiveConnection(
    Guid ConnectionId,
    ProviderType ProviderType,
    string RootPath,
    string DisplayName,
    bool IsLocal = false,
    string? LocalRootFolder = null)
{
    /// <summary>
    /// "renamed (local)" — the disambiguated identity for a local connection (a local folder is not
    /// addressed by its name alone: it has no root, and several folders can be registered at once). The
    /// cloud providers keep their bare display name.
    /// </summary>
    public string Label => IsLocal ? DisplayName + LocalBrowsing.LocalLabelSuffix : DisplayName;
}
