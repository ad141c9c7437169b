/*
 * Numbers the sync operations, which pair as Upload/Download, DeleteRemote/DeleteLocal and
 * MoveRemote/MoveLocal; the default is Unknown.
 */
namespace Allalin.Data
{
    public enum SyncOperationKind
    {
        Unknown = 0,
        Upload = 1,
        Download = 2,
        Conflict = 3,
        DeleteRemote = 4,
        DeleteLocal = 5,
        MoveRemote = 6,
        MoveLocal = 7,
    }
}
