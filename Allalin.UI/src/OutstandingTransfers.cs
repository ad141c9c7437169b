using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// A set of transfer-queue outcomes to wait for, kept by endpoint path rather than by id,
/// with remote and local paths compared under their own rules.
/// </summary>
internal sealed class OutstandingTransfers
{
    private readonly HashSet<string> _localPaths;
    /// <summary>
    /// Remote paths always compare case-sensitively, whatever the local file system does.
    /// </summary>
    private readonly HashSet<string> _remotePaths = new(StringComparer.Ordinal);

    public OutstandingTransfers(LocalPathRules? rules = null)
    {
        // Local paths compare case-insensitively only when the rules say OrdinalIgnoreCase; any
        // other comparison falls back to ordinal.
        StringComparison comparison = (rules ?? LocalPathRules.Current).Comparison;
        _localPaths = new HashSet<string>(
            comparison == StringComparison.OrdinalIgnoreCase
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);
    }

    public int Count { get; private set; }

    /// <summary>
    /// Whether a node is one that still has to happen: waiting or running, or failed but
    /// due to be tried again.
    /// </summary>
    public static bool IsOutstanding(TransferStatus status)
    {
        TransferRuntimeState state = status.RuntimeState;
        return state is TransferRuntimeState.Queued or TransferRuntimeState.Active
            || status.IsWaitingToBeRetried;
    }

    public void Add(TransferOperation operation, string sourcePath, string destPath)
    {
        // Count goes up with each Add, including duplicates, so it counts outstanding transfers
        // rather than distinct paths.
        Count++;
        switch (operation)
        {
            // The source is the local side and the destination the remote one.
            case TransferOperation.Upload or TransferOperation.DeleteLocal:
                AddLocal(sourcePath);
                AddRemote(destPath);
                break;
            // The source is the remote side and the destination the local one.
            case TransferOperation.Download or TransferOperation.DeleteRemote:
                AddRemote(sourcePath);
                AddLocal(destPath);
                break;
            // Any other operation, such as a move or a copy, has both ends on the remote side.
            default:
                AddRemote(sourcePath);
                AddRemote(destPath);
                break;
        }
    }

    /// <summary>
    /// Folds <paramref name="other"/>'s paths and count into this set.
    /// </summary>
    public void UnionWith(OutstandingTransfers other)
    {
        ArgumentNullException.ThrowIfNull(other);
        _remotePaths.UnionWith(other._remotePaths);
        _localPaths.UnionWith(other._localPaths);
        // Count is added to, not recomputed, so paths shared by the two sets are still counted
        // once for each transfer.
        Count += other.Count;
    }

    /// <summary>
    /// Whether a finished transfer's remote or local side names any path in this set.
    /// </summary>
    public bool Touches(string remotePath, string localPath)
    {
        return _remotePaths.Contains(NormalizeRemote(remotePath))
            || NormalizeLocal(localPath) is { } key && _localPaths.Contains(key);
    }

    /// <summary>A remote path's shape for comparison.</summary>
    internal static string NormalizeRemote(string path) => ConflictKey.Normalize(path ?? string.Empty);

    /// <summary>
    /// A local path's shape for comparison: full, with trailing separators trimmed, so
    /// "C:\Logs\" and "C:\Logs" identify the same folder.
    /// <para>
    /// Returns null for a blank path. A path that cannot be normalised maps to itself.
    /// </para>
    /// </summary>
    internal static string? NormalizeLocal(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // GetFullPath resolves a relative path against the current directory, so the same relative
        // text can map to different keys over time.
        try { return System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path)); }

        // PathTooLongException is not an ArgumentException (it derives from IOException).
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
        {
            // A path that cannot be normalised is kept as written and so matches only the exact
            // same text.
            return path;
        }
    }

    private void AddRemote(string path) => _remotePaths.Add(NormalizeRemote(path));

    private void AddLocal(string path)
    {
        if (NormalizeLocal(path) is { } key)
        {
            _localPaths.Add(key);
        }
    }
}
