using Microsoft.Extensions.Logging;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// What the active workspace holds, as far as the dashboard's recommendations care: whether a
/// workspace is active, the connections in it, and whether this device has storage of its own.
/// </summary>
public sealed record WorkspaceStorage(bool HasWorkspace, IReadOnlyList<DetectedConnection> Connections, bool HasLocalStorage)
{
    /// <summary>Nothing detected yet.</summary>
    public static WorkspaceStorage None { get; } = new(false, [], false);

    public bool HasConnections => Connections.Count > 0;
}

/// <summary>
/// Works out the <see cref="WorkspaceStorage"/> of the active workspace again each time another
/// workspace becomes active or its connections change, reading the connections from the database.
/// </summary>
public sealed class WorkspaceStorageDetector : IDisposable
{
    private readonly ActiveContext _activeContext;
    private readonly ConnectionRepository _connections;
    private readonly ILogger _logger;
    private int _detections;

    public WorkspaceStorageDetector(ActiveContext activeContext, ConnectionRepository connections, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(activeContext);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(logger);
        _activeContext = activeContext;
        _connections = connections;
        _logger = logger;
        _activeContext.ActiveWorkspaceChanged += OnActiveWorkspaceChanged;
    }

    /// <summary>Raised, on the thread that changed the workspace, once the new storage is known.</summary>
    public event EventHandler<WorkspaceStorage>? Changed;

    public WorkspaceStorage Current { get; private set; } = WorkspaceStorage.None;

    /// <summary>Detects the active workspace's storage now.</summary>
    public async Task DetectAsync(CancellationToken cancellationToken = default)
    {
        // Only the latest detection may publish, so a slow read cannot overwrite a newer one.
        var detection = Interlocked.Increment(ref _detections);
        var workspace = _activeContext.ActiveWorkspace;
        var storage = WorkspaceStorage.None;
        if (workspace is not null)
        {
            var connections = await _connections.ListConnectionsAsync(cancellationToken);
            storage = new WorkspaceStorage(
                HasWorkspace: true,
                [
                    .. connections
                        .Where(connection => connection.WorkspaceId == workspace.WorkspaceId)
                        .Select(connection => new DetectedConnection(
                            connection.Id,
                            connection.ProviderType,
                            connection.Name ?? connection.RootPath,
                            string.IsNullOrWhiteSpace(connection.LocalFolderPath) ? null : connection.LocalFolderPath)),
                ],
                HasLocalStorage: Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        }

        if (detection != Volatile.Read(ref _detections) || storage == Current)
        {
            return;
        }

        Current = storage;
        Changed?.Invoke(this, storage);
    }

    private void OnActiveWorkspaceChanged(object? sender, ActiveWorkspaceChangedEventArgs args) => _ = DetectQuietlyAsync();

    private async Task DetectQuietlyAsync()
    {
        try
        {
            await DetectAsync();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The active workspace's storage could not be read, so the dashboard recommends from what it knew");
        }
    }

    public void Dispose() => _activeContext.ActiveWorkspaceChanged -= OnActiveWorkspaceChanged;
}
