/*
 * Numbers the baseline comparison results; an unset field of this type holds Unknown, which is 0.
 */
namespace Allalin.Data
{
    public enum SyncBaselineComparison
    {
        Unknown = 0,
        NoBaseline = 1,
        Unchanged = 2,
        Changed = 3,
    }
}
