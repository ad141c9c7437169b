namespace Allalin.Core;

/// <summary>
/// The direction and kind of a Transfer: it decides which of a queue row's two paths is local and which is remote.
/// </summary>
public enum TransferOperation
{
    /// <summary>
    /// A local file sent to the remote end: SourcePath is local, DestPath remote.
    /// </summary>
    Upload,

    /// <summary>
    /// A remote file fetched to this computer: SourcePath is remote, DestPath local.
    /// </summary>
    Download,

    /// <summary>Both paths are remote, on the same Connection.</summary>
    Move,

    /// <summary>Both paths are remote, on the same Connection.</summary>
    Copy,

    /// <summary>Deletes the remote file at SourcePath.</summary>
    DeleteRemote,

    /// <summary>Deletes the local file at SourcePath.</summary>
    DeleteLocal,
}
