using System.Globalization;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>How a moment is worded on screen: how long ago, or the local date and time to the minute.</summary>
public static class TimestampText
{
    /// <summary>How long before the clock's now <paramref name="when"/> was, such as "5 minutes ago";
    /// a week or more back reads as the date.</summary>
    /// <param name="clock">The clock now is read from; the system clock when null.</param>
    public static string Relative(DateTimeOffset when, TimeProvider? clock)
    {
        var ago = (clock ?? TimeProvider.System).GetUtcNow() - when;
        return ago switch
        {
            { TotalMinutes: < 1 } => Localized.Of("just now"),
            { TotalMinutes: < 2 } => Localized.Of("1 minute ago"),
            { TotalHours: < 1 } => Localized.Format("{0} minutes ago", (int)ago.TotalMinutes),
            { TotalHours: < 2 } => Localized.Of("1 hour ago"),
            { TotalDays: < 1 } => Localized.Format("{0} hours ago", (int)ago.TotalHours),
            { TotalDays: < 2 } => Localized.Of("yesterday"),
            { TotalDays: < 7 } => Localized.Format("{0} days ago", (int)ago.TotalDays),
            _ => when.ToLocalTime().ToString("d", CultureInfo.CurrentCulture),
        };
    }

    /// <summary>The local date and time, to the minute.</summary>
    public static string Exact(DateTimeOffset when) => when.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
}
