namespace Allalin.UI;

/// <summary>
///     What separates one conflict from another.
/// </summary>
public readonly record struct ConflictKey
{
    private ConflictKey(Guid connectionId, string path)
    {
        ConnectionId = connectionId;
        Path = path;
    }

    /// <summary>
    ///     The Connection the file belongs to.
    /// </summary>
    public Guid ConnectionId { get; }

    /// <summary>
    ///     The file's path, as the Connection spells it.
    /// </summary>
    public string Path { get; }

    /// <summary>
    ///     The key for a file on a Connection.
    /// </summary>
    public static ConflictKey For(Guid connectionId, string path)
    {
        if (connectionId == Guid.Empty)
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Keys are compared on the normalized path, so " /a/b/ " and "a/b" on the same Connection
        // are one conflict.
        return new ConflictKey(connectionId, Normalize(path));
    }

    /// <summary>
    ///     The key for a conflict somebody is being asked about.
    /// </summary>
    public static ConflictKey For(ConflictDetails conflict)
    {
        ArgumentNullException.ThrowIfNull(conflict);

        return For(conflict.ConnectionId, conflict.Path);
    }

    /// <summary>
    ///     Tries to build one.
    /// </summary>
    public static bool TryFor(Guid connectionId, string path, out ConflictKey key)
    {
        // A path made only of slashes and spaces normalizes to nothing, so it is refused here
        // rather than producing a key with an empty path.
        if (connectionId == Guid.Empty || string.IsNullOrWhiteSpace(path) || Normalize(path).Length == 0)
        {
            key = default;
            return false;
        }

        // Every check For makes has already passed, so this call cannot throw.
        key = For(connectionId, path);
        return true;
    }

    /// <summary>
    /// Trims whitespace first and slashes after. For example, " /a/b/ " becomes "a/b". IsAbout in
    /// ConflictResolutions matches queued Transfers with this same rule.
    /// </summary>
    internal static string Normalize(string path)
        => path.Trim().Trim('/');

    public override string ToString()
        => $"{ConnectionId:n}:{Path}";
}
