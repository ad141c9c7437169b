namespace Allalin.UI;

/// <summary>The coarse shape of a connection's storage, for the dashboard's usage labels.</summary>
public enum StorageKind
{
    /// <summary>
    /// ObjectStorage is zero, the shape assumed when none is set.
    /// </summary>
    ObjectStorage = 0,
    FileServer,
    CloudDrive
}
