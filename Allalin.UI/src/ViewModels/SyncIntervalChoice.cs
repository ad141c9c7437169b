using System.Globalization;

namespace Allalin.UI.ViewModels;

/// <summary>One offered <see cref="SyncSettingsViewModel.Intervals">sync interval</see>: a duration the
/// user can pick, and its label in the pickers.</summary>
/// <remarks>
/// The label is computed from the duration rather than stored against it, so it cannot drift out of step
/// with what it names.
/// </remarks>
public sealed record SyncIntervalChoice(TimeSpan Interval)
{
    /// <summary>The label for <see cref="Interval">the interval</see>: the largest of the offered units
    /// the duration divides into.</summary>
    public string Label => LabelFor(Interval);

    /// <summary>The label for any <paramref name="interval">duration</paramref>, offered or not. Exposed
    /// as a function, and tolerating an interval that is not among
    /// <see cref="SyncSchedule.OfferedIntervals"/>, because the interval actually saved is not
    /// necessarily one of them.</summary>
    public static string LabelFor(TimeSpan interval)
    {
        // Anything under an hour is named in whole minutes, and the cast truncates. So 90 seconds
        // counts as 1 minute and reads "Every minute", and 30 minutes reads "Every 30 minutes".
        if (interval < TimeSpan.FromHours(1))
        {
            var minutes = (long)interval.TotalMinutes;

            return minutes == 1
                ? "Every minute"
                : "Every " + minutes.ToString(CultureInfo.InvariantCulture) + " minutes";
        }

        // From an hour up, whole hours are counted and leftover minutes are dropped. So 90 minutes
        // reads "Every hour" and 48 hours reads "Every 48 hours"; only exactly 24 becomes "Once a
        // day".
        var hours = (long)interval.TotalHours;

        if (hours == 1)
        {
            return "Every hour";
        }

        return hours == 24
            ? "Once a day"
            : "Every " + hours.ToString(CultureInfo.InvariantCulture) + " hours";
    }

    public override string ToString() => Label;
}
