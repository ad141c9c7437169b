/*
 * Numbers the sync session outcomes from 1 to 4; a default value is Unknown, at 0.
 */
namespace Allalin.Data
{
    public enum SyncSessionOutcome
    {
        Unknown = 0,
        Completed = 1,
        HeldBecauseOffline = 2,
        Cancelled = 3,
        Failed = 4,
    }
}
