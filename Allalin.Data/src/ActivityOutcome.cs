/*
 * Numbers the activity outcomes; default(ActivityOutcome) is Unknown, because that member holds 0.
 */
namespace Allalin.Data
{
    public enum ActivityOutcome
    {
        Unknown = 0,
        Success = 1,
        Failure = 2,
        Warning = 3,
        Cancelled = 4,
    }
}
