/*
 * Repeats SyncBaselineComparison's members and numbers, and adds Deleted at 4; the default is
 * Unknown.
 */
namespace Allalin.Data
{
    public enum SyncSideChange
    {
        Unknown = 0,
        NoBaseline = 1,
        Unchanged = 2,
        Changed = 3,
        Deleted = 4,
    }
}
