using Allalin.Data;

namespace Allalin.UI;

/// <summary>
///     A conflict waiting for somebody to decide what happens to the file it is about.
/// </summary>
public sealed class ConflictDetails
{
    private ConflictDetails(
        Guid connectionId,
        string path,
        string? localPath,
        string? connectionName,
        ConflictDetectionResult finding,
        DateTimeOffset detectedAt)
    {
        ConnectionId = connectionId;
        Path = path;
        LocalPath = localPath;
        ConnectionName = connectionName;
        Finding = finding;
        DetectedAt = detectedAt;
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
    ///     Where the local side of the file is, when the caller knows it.
    /// </summary>
    public string? LocalPath { get; }

    /// <summary>
    ///     The Connection's display name, when the caller knows it.
    /// </summary>
    public string? ConnectionName { get; }

    /// <summary>
    ///     What was known when the conflict was announced.
    /// </summary>
    public ConflictDetectionResult Finding { get; }

    /// <summary>
    ///     When the conflict was first announced.
    /// </summary>
    public DateTimeOffset DetectedAt { get; }

    /// <summary>
    ///     The file's name, on its own — the heading a prompt opens with.
    /// </summary>
    public string Name => NameOf(Path);

    /// <summary>
    ///     Builds one from what a detector announced.
    /// </summary>
    public static ConflictDetails Create(
        Guid connectionId,
        string path,
        ConflictDetectionResult finding,
        DateTimeOffset detectedAt,
        string? localPath = null,
        string? connectionName = null)
    {
        // An empty id would make a key that matches no real Connection, so it is refused here
        // rather than later, when ConflictKey.For would throw it.
        if (connectionId == Guid.Empty)
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(finding);

        // Only a finding that needs a person, or a deletion on one side only, may become a prompt;
        // any other verdict has nothing to offer a choice between.
        if (!finding.NeedsSomeoneToDecide && !finding.IsOneSidedDeletion)
            throw new ArgumentException(
                $"A conflict resolution modal cannot be opened over a finding of {finding.Verdict}, because there " +
                "is nothing for anybody to decide about it.",
                nameof(finding));

        // Blank optional names become null so a prompt tests only for null. The time is kept in
        // UTC, so two conflicts announced from different offsets compare and show alike.
        return new ConflictDetails(
            connectionId,
            path.Trim(),
            NullIfBlank(localPath),
            NullIfBlank(connectionName),
            finding,
            detectedAt.ToUniversalTime());
    }

    /// <summary>
    ///     Builds one from what the detection service announced.
    /// </summary>
    public static ConflictDetails From(
        ConflictDetectedEventArgs announced,
        string? localPath = null,
        string? connectionName = null)
    {
        ArgumentNullException.ThrowIfNull(announced);

        return Create(announced.ConnectionId, announced.Path, announced.Result, announced.DetectedAt, localPath,
            connectionName);
    }

    /// <summary>
    /// Takes the last segment after trailing slashes are dropped. For example, "docs/report.pdf/"
    /// gives "report.pdf". A path made only of slashes is returned as it was, so the heading is
    /// never empty.
    /// </summary>
    internal static string NameOf(string path)
    {
        var trimmed = path.TrimEnd('/');
        if (trimmed.Length == 0)
            return path;

        var slash = trimmed.LastIndexOf('/');
        return slash < 0 ? trimmed : trimmed[(slash + 1)..];
    }

    public override string ToString()
        => $"ConflictDetails {{ ConnectionId = {ConnectionId}, Path = {Path}, Verdict = {Finding.Verdict} }}";

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
