/*
 * Numbers the sort fields; with no Unknown member, a default value is Timestamp, which is 0.
 */
namespace Allalin.Data
{
    public enum ApplicationLogSortField
    {
        Timestamp = 0,
        Severity = 1,
        Source = 2,
        Category = 3,
        Message = 4,
    }
}
