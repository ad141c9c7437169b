namespace Allalin.Core;

/// <summary>
/// A provider's connected state for one Connection: which Connection, its kind, its root and when it was opened.
/// </summary>
public sealed record ProviderSession
{
    private ProviderSession(Guid connectionId, ProviderType providerType, string rootPath, DateTimeOffset openedAt)
    {
        ConnectionId = connectionId;
        ProviderType = providerType;
        RootPath = rootPath;
        OpenedAt = openedAt;
    }

    public Guid ConnectionId { get; }

    public ProviderType ProviderType { get; }

    public string RootPath { get; }

    public DateTimeOffset OpenedAt { get; }

    public static ProviderSession Create(
        Guid connectionId,
        ProviderType providerType,
        string? rootPath = null,
        TimeProvider? timeProvider = null) =>
        new(connectionId, providerType, rootPath ?? string.Empty, (timeProvider ?? TimeProvider.System).GetUtcNow());
}
