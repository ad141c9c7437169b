using Microsoft.EntityFrameworkCore;

namespace Allalin.Data;

public partial class ApplicationLogStore
{
	/// <summary>
	/// Narrows the entries to what <paramref name="query"/> asks for, in SQL, with the same rules as
	/// <see cref="ApplicationLogQuery.Matches"/>: an empty (or null) set of severities or categories
	/// means all of them, both time bounds are inclusive, and the search matches its text anywhere in the
	/// message, source, event code, target, details, connection label or exception type.
	/// </summary>
	private static IQueryable<ApplicationLogEntry> Filtered(
		IQueryable<ApplicationLogEntry> entries, ApplicationLogQuery query)
	{
		if (query.Severities is { Count: > 0 })
		{
			var severities = query.Severities.ToArray();
			entries = entries.Where(entry => severities.Contains(entry.Severity));
		}

		if (query.Categories is { Count: > 0 })
		{
			var categories = query.Categories.ToArray();
			entries = entries.Where(entry => categories.Contains(entry.Category));
		}

		if (!string.IsNullOrEmpty(query.Source))
		{
			var source = query.Source;
			entries = entries.Where(entry => entry.Source == source);
		}

		if (query.ConnectionId is { } connectionId)
		{
			entries = entries.Where(entry => entry.ConnectionId == connectionId);
		}

		if (query.Since is { } since)
		{
			var ticks = since.UtcTicks;
			entries = entries.Where(entry => entry.OccurredAtUtcTicks >= ticks);
		}

		if (query.Until is { } until)
		{
			var ticks = until.UtcTicks;
			entries = entries.Where(entry => entry.OccurredAtUtcTicks <= ticks);
		}

		if (!string.IsNullOrWhiteSpace(query.Search))
		{
			var pattern = $"%{EscapeLike(query.Search.Trim())}%";
			var escape = LikeEscape.ToString();
			entries = entries.Where(entry =>
				EF.Functions.Like(entry.Message, pattern, escape)
				|| EF.Functions.Like(entry.Source, pattern, escape)
				|| EF.Functions.Like(entry.EventCode, pattern, escape)
				|| EF.Functions.Like(entry.Target, pattern, escape)
				|| EF.Functions.Like(entry.Details, pattern, escape)
				|| EF.Functions.Like(entry.ConnectionLabel, pattern, escape)
				|| EF.Functions.Like(entry.ExceptionType, pattern, escape));
		}

		return entries;
	}
}
