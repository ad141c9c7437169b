/*
 * Numbers the conflict verdicts from 1 to 6, leaving Unknown at 0 as the default.
 */
namespace Allalin.Data
{
    public enum ConflictVerdict
    {
        Unknown = 0,
        NeverSynced = 1,
        Unchanged = 2,
        LocalChanged = 3,
        RemoteChanged = 4,
        Conflict = 5,
        DivergedWithoutBaseline = 6,
    }
}
