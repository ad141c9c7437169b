namespace Allalin.UI;

/// <summary>
/// What the browser is handed for the side that has not been picked yet.
/// </summary>
/// <remarks>
/// Opened and Refused are two of a kind: one value says both whether the open
/// worked and, if it did not, what the user is told.
/// </remarks>
public sealed record LocalSide
{
    /// <summary>
    /// Private so only Opened and Refused make values, keeping Connection and Refusal exactly one
    /// set.
    /// </summary>
    private LocalSide(
        ActiveConnection? connection,
        string rootFolderPath,
        string folderPath,
        string? refusal
    )
    {
        Connection = connection;
        RootFolderPath = rootFolderPath;
        FolderPath = folderPath;
        Refusal = refusal;
    }

    /// <summary>
    /// The side as the remote connection's identity with the remote side dropped, so that opening
    /// it is not opening a second remote session.
    /// </summary>
    public ActiveConnection? Connection { get; }

    /// <summary>
    /// The folder the side cannot move above. See <see cref="FolderPath" />.
    /// </summary>
    public string RootFolderPath { get; }

    /// <summary>
    /// Where the side opens, relative to <see cref="RootFolderPath" />.
    /// </summary>
    public string FolderPath { get; }

    /// The sentence the browser puts in the side's place when there is no connection to show.
    public string? Refusal { get; }

    /// <summary>
    /// Connection is non-null only for Opened, so this alone tells success from refusal.
    /// </summary>
    public bool IsOpen => Connection is not null;

    public static LocalSide Opened(
        ActiveConnection connection,
        string rootFolderPath,
        string folderPath
    )
    {
        ArgumentNullException.ThrowIfNull(connection);

        // An opened side always has a root, while its folder path may be empty, meaning the root
        // itself.
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolderPath);

        ArgumentNullException.ThrowIfNull(folderPath);

        return new LocalSide(connection, rootFolderPath, folderPath, null);
    }

    public static LocalSide Refused(string refusal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refusal);

        // A refused side has empty paths rather than null, so readers of the paths need no null
        // checks.
        return new LocalSide(null, string.Empty, string.Empty, refusal);
    }
}
