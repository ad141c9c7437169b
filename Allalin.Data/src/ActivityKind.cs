/*
 * Numbers the activity kinds from 1 to 11; a default value is Unknown, since that member is 0.
 */
namespace Allalin.Data
{
    public enum ActivityKind
    {
        Unknown = 0,
        Upload = 1,
        Download = 2,
        Deletion = 3,
        Move = 4,
        SyncConflict = 5,
        ConnectionChange = 6,
        AuthenticationFailure = 7,
        TransferError = 8,
        FolderCreation = 9,
        Copy = 10,
        SnippetRun = 11,
    }
}
