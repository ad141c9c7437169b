/*
 * Numbers severities upward from Unknown at 0 to Critical at 5; a default value is Unknown.
 */
namespace Allalin.Data
{
    public enum ApplicationLogSeverity
    {
        Unknown = 0,
        Information = 1,
        Success = 2,
        Warning = 3,
        Error = 4,
        Critical = 5,
    }
}
