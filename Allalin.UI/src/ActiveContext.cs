namespace Allalin.UI;

/// <summary>
/// The active workspace (chosen explicitly by the user) and the active connection (derived by the window
/// from foreground browsing/cancellation). Invariant: the active connection is null or in the active
/// workspace.
/// </summary>
public sealed class ActiveContext
{
    private readonly object _gate = new();
    private ActiveWorkspace? _activeWorkspace;
    private ActiveConnection? _activeConnection;

    public event EventHandler<ActiveWorkspaceChangedEventArgs>? ActiveWorkspaceChanged;
    public event EventHandler<ActiveConnectionChangedEventArgs>? ActiveConnectionChanged;

    public ActiveWorkspace? ActiveWorkspace { get { lock (_gate) return _activeWorkspace; } }
    public ActiveConnection? ActiveConnection { get { lock (_gate) return _activeConnection; } }

    /// <summary>
    /// Sets the active workspace. Clears the active connection synchronously (inside the same lock and
    /// before either event) when it would no longer be in the workspace — a restore where the switch
    /// never fired connects the displayed pane first, and the flag must already be cleared when that
    /// connection eventually fires.
    /// </summary>
    public bool SetActiveWorkspace(ActiveWorkspace? workspace)
    {
        bool connectionCleared;
        lock (_gate)
        {
            // Record equality on ActiveWorkspace compares id, name and membership, so setting an
            // equal snapshot is a no-op and raises no events.
            if (_activeWorkspace == workspace) return false;
            _activeWorkspace = workspace;
            // The connection is kept only when the new workspace still lists it; clearing to no
            // workspace always drops the connection, which keeps the rule that the active
            // connection is null or a member.
            connectionCleared = _activeConnection is { } connection
                && (workspace is null || !workspace.Contains(connection.ConnectionId));
            if (connectionCleared) _activeConnection = null;
        }
        // Events are raised outside the lock so handlers can read the properties or set values
        // again without deadlocking. The workspace event comes first, so its listeners see the
        // connection already cleared when they read ActiveConnection.
        ActiveWorkspaceChanged?.Invoke(this, new ActiveWorkspaceChangedEventArgs(workspace));
        if (connectionCleared) ActiveConnectionChanged?.Invoke(this, new ActiveConnectionChangedEventArgs(null));
        return true;
    }

    /// <summary>Sets the active connection (deriver use, UI thread).</summary>
    public bool SetActiveConnection(ActiveConnection? connection)
    {
        lock (_gate)
        {
            // Records compare by value, so an equal connection rebuilt from the same profile does
            // not raise a change event.
            if (_activeConnection == connection) return false;
            _activeConnection = connection;
        }
        ActiveConnectionChanged?.Invoke(this, new ActiveConnectionChangedEventArgs(connection));
        return true;
    }
}

public sealed class ActiveWorkspaceChangedEventArgs(ActiveWorkspace? workspace) : EventArgs
{
    public ActiveWorkspace? Workspace { get; } = workspace;
}

public sealed class ActiveConnectionChangedEventArgs(ActiveConnection? connection) : EventArgs
{
    public ActiveConnection? Connection { get; } = connection;
}
