namespace Allalin.UI;

/// <summary>Says which item of which connection was removed.</summary>
public sealed class RemoteItemRemovedEventArgs : EventArgs
{
    /// <summary>
    /// Path is stored as given; null is not checked here.
    /// </summary>
    public RemoteItemRemovedEventArgs(Guid connectionId, string path)
    {
        ConnectionId = connectionId;
        Path = path;
    }

    public Guid ConnectionId { get; }

    public string Path { get; }
}
