namespace Allalin.UI;

/// <summary>Says which folder of which connection a background refresh listed again, and how many items it holds.</summary>
public sealed class FolderRefreshedEventArgs : EventArgs
{
    public FolderRefreshedEventArgs(Guid connectionId, string path, int itemCount)
    {
        ConnectionId = connectionId;
        Path = path;
        ItemCount = itemCount;
    }

    public Guid ConnectionId { get; }

    public string Path { get; }

    public int ItemCount { get; }
}
