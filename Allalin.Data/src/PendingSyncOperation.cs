namespace Allalin.Data;

using System;
using Allalin.Core;

/// <summary>
/// One thing a connection still has to do: an upload, a download, a deletion, a rename, or a disagreement
/// a person still has to answer.
/// </summary>
/// <remarks>
/// <para>
/// There is one shape for all of them because there is one list they live in. This carries the
/// <see cref="ConflictDetectionResult">finding</see> and not just the names.
/// </para>
/// </remarks>
public sealed record PendingSyncOperation
{
    /// <summary>
    /// Private so every instance passes through Validated; the source fields stay null unless Move
    /// sets them through a with-expression.
    /// </summary>
    private PendingSyncOperation(Guid connectionId, SyncOperationKind kind, string remotePath, string localPath, ConflictDetectionResult finding)
    {
        this.ConnectionId = connectionId;
        this.Kind = kind;
        this.RemotePath = remotePath;
        this.LocalPath = localPath;
        this.Finding = finding;
    }

    /// <summary>
    /// The disagreement with what was last agreed about the path a rename left, and null on every other
    /// shape of operation.
    /// </summary>
    public ConflictDetectionResult? SourceFinding { get; private init; }

    /// <summary>
    /// The path within the drive a rename renamed the pair away from, and null on every other shape of
    /// operation.
    /// </summary>
    public string? SourceRemotePath { get; private init; }

    /// <summary>
    /// The local path a rename renamed the pair's local file away from, and null on every other shape of
    /// operation.
    /// </summary>
    public string? SourceLocalPath { get; private init; }

    /// <summary>
    /// The disagreement the file has with what was last agreed, as found when this was planned.
    /// </summary>
    public ConflictDetectionResult Finding { get; }

    /// <summary>True when this cannot be carried out without someone saying which copy to keep.</summary>
    public bool NeedsSomeoneToDecide => this.Kind == SyncOperationKind.Conflict;

    /// <summary>True when the finding this carries is a conflict.</summary>
    public bool BothSidesMoved => this.Finding.IsConflict;

    /// <summary>
    /// True when this removes a file on one side of the pair.
    /// </summary>
    public bool IsDelete
    {
        // Only the two delete kinds count here; a conflict counts as neither a delete nor a move
        // even when its finding points to a removal.
        get => this.Kind is SyncOperationKind.DeleteRemote or SyncOperationKind.DeleteLocal;
    }

    /// <summary>
    /// True when this moves a file from the name recorded against its pair to another one, rather than
    /// adding a new file or removing the recorded one.
    /// </summary>
    public bool IsMove
    {
        // This is the same kind test Move demands, so a true result means the Source properties
        // are set.
        get => this.Kind is SyncOperationKind.MoveLocal or SyncOperationKind.MoveRemote;
    }

    public Guid ConnectionId { get; }
    public SyncOperationKind Kind { get; }

    /// <summary>The path within the connection — the thing both sides agree names the pair.</summary>
    public string RemotePath { get; }

    /// <summary>The local-relative path it lands at once carried out, which is where the local image's file is.</summary>
    public string LocalPath { get; }

    /// <summary>
    /// Plans a rename, carrying where the pair was renamed from.
    /// </summary>
    /// <param name="kind">Which side of the pair was renamed: <see cref="SyncOperationKind.MoveLocal"/> or
    /// <see cref="SyncOperationKind.MoveRemote"/>, and nothing else.</param>
    /// <param name="remotePath">Where the pair ends up on the drive, as <see cref="Create"/>.</param>
    /// <param name="localPath">Where the pair ends up on this computer, as <see cref="Create"/>.</param>
    /// <param name="finding">The disagreement the renamed file has with what was last agreed, under its
    /// <i>new</i> name.</param>
    /// <param name="sourceRemotePath">The path within the drive the pair sat under before this rename.</param>
    /// <param name="sourceLocalPath">The local-relative path the pair sat under before this rename.</param>
    /// <param name="sourceFinding">The disagreement with what was last agreed about the <i>old</i> path.</param>
    public static PendingSyncOperation Move(Guid connectionId, SyncOperationKind kind, string remotePath, string localPath, ConflictDetectionResult finding, string sourceRemotePath, string sourceLocalPath, ConflictDetectionResult sourceFinding)
    {
        // Only the two rename kinds get here, so IsMove and the Source fields always agree: a
        // rename always has all three set, any other kind never has them.
        if (kind is not (SyncOperationKind.MoveLocal or SyncOperationKind.MoveRemote))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Only a rename on one side can carry where it was renamed from.");
        }
        // The old paths get the same null-or-whitespace rule Validated applies to the new ones,
        // and this check runs before that one.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceRemotePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLocalPath);
        ArgumentNullException.ThrowIfNull(sourceFinding);

        // The with-expression copies the validated record and only adds the source fields, so the
        // new-path checks are not skipped.
        return PendingSyncOperation.Validated(connectionId, kind, remotePath, localPath, finding) with
        {
            SourceRemotePath = sourceRemotePath,
            SourceLocalPath = sourceLocalPath,
            SourceFinding = sourceFinding,
        };
    }

    /// <summary>A local file that changed since the last synchronisation, sent up to the drive.</summary>
    public static PendingSyncOperation Upload(Guid connectionId, string remotePath, string localPath, ConflictDetectionResult finding)
    {
        // Upload, Download, DeleteRemote, DeleteLocal and Conflict all go through Create, so they
        // get the same validation and can never build a rename.
        return PendingSyncOperation.Create(connectionId, SyncOperationKind.Upload, remotePath, localPath, finding);
    }

    /// <summary>A file that changed on the drive, brought down to this computer.</summary>
    public static PendingSyncOperation Download(Guid connectionId, string remotePath, string localPath, ConflictDetectionResult finding)
    {
        return PendingSyncOperation.Create(connectionId, SyncOperationKind.Download, remotePath, localPath, finding);
    }

    /// <summary>A file that was removed on this computer, taken off the drive too.</summary>
    public static PendingSyncOperation DeleteRemote(Guid connectionId, string remotePath, string localPath, ConflictDetectionResult finding)
    {
        return PendingSyncOperation.Create(connectionId, SyncOperationKind.DeleteRemote, remotePath, localPath, finding);
    }

    /// <summary>A file that was removed on the drive, taken off this computer too.</summary>
    public static PendingSyncOperation DeleteLocal(Guid connectionId, string remotePath, string localPath, ConflictDetectionResult finding)
    {
        return PendingSyncOperation.Create(connectionId, SyncOperationKind.DeleteLocal, remotePath, localPath, finding);
    }

    /// <summary>A disagreement about which of two divergent copies is the file.</summary>
    public static PendingSyncOperation Conflict(Guid connectionId, string remotePath, string localPath, ConflictDetectionResult finding)
    {
        return PendingSyncOperation.Create(connectionId, SyncOperationKind.Conflict, remotePath, localPath, finding);
    }

    /// <summary>
    /// Plans any operation other than a rename, which has to be planned with <see cref="Move"/>.
    /// </summary>
    public static PendingSyncOperation Create(Guid connectionId, SyncOperationKind kind, string remotePath, string localPath, ConflictDetectionResult finding)
    {
        // The rule mirrors Move: a rename made here would have null source fields, and ToString
        // would print an empty From.
        if (kind is SyncOperationKind.MoveLocal or SyncOperationKind.MoveRemote)
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "A rename on one side must be planned with where it was renamed from.");
        }

        return PendingSyncOperation.Validated(connectionId, kind, remotePath, localPath, finding);
    }

    private static PendingSyncOperation Validated(Guid connectionId, SyncOperationKind kind, string remotePath, string localPath, ConflictDetectionResult finding)
    {
        // An empty id would tie the operation to no connection, so it is refused at creation time.
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }
        // Enum.IsDefined turns away values cast from out-of-range integers, and Unknown is turned
        // away separately because it names no work.
        if (!Enum.IsDefined(kind) || kind == SyncOperationKind.Unknown)
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "A pending operation must say what it is: an upload, a download, a deletion, or something a person has to decide.");
        }

        // Whitespace-only paths fail as well as null or empty ones, so every operation names a
        // real place on both sides.
        ArgumentException.ThrowIfNullOrWhiteSpace(remotePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        ArgumentNullException.ThrowIfNull(finding);

        return new PendingSyncOperation(connectionId, kind, remotePath, localPath, finding);
    }

    /// <summary>
    /// Non-rename lines show the finding's verdict instead of a source path, because those have no
    /// source path to print.
    /// </summary>
    public override string ToString()
    {
        // A rename's very purpose is the place the pair is being taken away from, so an operation's
        // one-line summary for them must name that too, not just where it is landing.
        return this.IsMove
            ? $"{this.Kind} {{ ConnectionId = {this.ConnectionId}, From = {this.SourceRemotePath}, RemotePath = {this.RemotePath} }}"
            : $"{this.Kind} {{ ConnectionId = {this.ConnectionId}, RemotePath = {this.RemotePath}, Verdict = {this.Finding.Verdict} }}";
    }
}
