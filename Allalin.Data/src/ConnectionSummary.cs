using Allalin.Core;

namespace Allalin.Data;

/// <summary>A stored connection with the workspace it belongs to, as <see cref="ConnectionRepository.ListConnectionsAsync"/> lists it.</summary>
public sealed record ConnectionSummary(
    Guid Id,
    Guid WorkspaceId,
    string WorkspaceName,
    ProviderType ProviderType,
    string RootPath,
    string? LocalFolderPath,
    string? Name,
    bool MountAsDrive);
