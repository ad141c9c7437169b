using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;

namespace Allalin.Data;

/// <summary>
/// Persists and queries the application's log entries.
/// </summary>
/// <remarks>
/// Every operation opens its own context so callers never share one with request handling or with each other.
/// </remarks>
public partial class ApplicationLogStore
{
	/// <summary>The escape character used for every LIKE pattern built in this type.</summary>
	private const char LikeEscape = '\\';

	private readonly IDbContextFactory<AppDbContext> _contextFactory;

	public ApplicationLogStore(IDbContextFactory<AppDbContext> contextFactory)
	{
		ArgumentNullException.ThrowIfNull(contextFactory);
		_contextFactory = contextFactory;
	}

	/// <summary>Persists captured entries; SQLite write locks are database-wide, so batching matters.</summary>
	public virtual async Task AppendAsync(
		IReadOnlyCollection<ApplicationLogEntry> entries, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(entries);
		// An empty batch returns before any context is created, so no write lock is taken.
		if (entries.Count is 0) return;

		await using var context = _contextFactory.CreateDbContext();
		context.ApplicationLogs.AddRange(entries);
		await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Returns one page of entries. The result is capped by <see cref="ApplicationLogQuery.Limit"/> (a page,
	/// or a whole export), so it never loads the table.
	/// </summary>
	public virtual async Task<IReadOnlyList<ApplicationLogEntry>> QueryAsync(
		ApplicationLogQuery query, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(query);
		// A zero or negative limit still returns one row, and any limit above 100,000 is capped
		// there.
		var limit = Math.Clamp(query.Limit, 1, 100_000);

		await using var context = _contextFactory.CreateDbContext();
		return await Ordered(Filtered(context.ApplicationLogs.AsNoTracking(), query), query)
			.Take(limit).ToListAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Streams matching entries for export, without materializing the whole set.</summary>
	public virtual async IAsyncEnumerable<ApplicationLogEntry> StreamAsync(
		ApplicationLogQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(query);
		// Same bounds as QueryAsync, so an export and a page of equal limit return the same rows.
		var limit = Math.Clamp(query.Limit, 1, 100_000);

		await using var context = _contextFactory.CreateDbContext();
		// The context stays open until enumeration finishes or the caller stops early, which
		// disposes it.
		await foreach (var entry in Ordered(Filtered(context.ApplicationLogs.AsNoTracking(), query), query)
			.Take(limit).AsAsyncEnumerable().WithCancellation(cancellationToken).ConfigureAwait(false))
		{
			yield return entry;
		}
	}

	/// <summary>
	/// Aggregates everything the log view asks about alongside each page: per-level counts of the window
	/// (ignoring its level filter), the last-minute count, the errors not yet acknowledged, the source with
	/// the most warnings and the row count of the whole log.
	/// </summary>
	public virtual async Task<ApplicationLogSummary> SummarizeAsync(
		ApplicationLogQuery window, DateTimeOffset lastMinuteSince, DateTimeOffset? acknowledgedUntil,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(window);
		await using var context = _contextFactory.CreateDbContext();

		// The level filter is dropped so every level gets a count, even levels the page hides. All
		// other window filters still apply, including to the minute, alert and warning-source
		// counts below.
		var entries = Filtered(context.ApplicationLogs.AsNoTracking(), window with { Severities = null });
		var bySeverity = await entries.GroupBy(entry => entry.Severity)
			.Select(group => new { Severity = group.Key, Count = group.Count() })
			.ToListAsync(cancellationToken).ConfigureAwait(false);

		var minuteTicks = lastMinuteSince.UtcTicks;
		// With no acknowledgement, long.MinValue makes every Error and Critical entry in the
		// window count as an alert.
		var acknowledgedTicks = acknowledgedUntil is { } until ? until.UtcTicks : long.MinValue;
		// A level with no rows is missing from the grouped result and counts as 0.
		int CountAt(ApplicationLogSeverity severity) =>
			bySeverity.FirstOrDefault(row => row.Severity == severity)?.Count ?? 0;

		var minute = await entries.CountAsync(entry => entry.OccurredAtUtcTicks >= minuteTicks, cancellationToken)
			.ConfigureAwait(false);
		var alerts = await entries.CountAsync(entry =>
			(entry.Severity == ApplicationLogSeverity.Error || entry.Severity == ApplicationLogSeverity.Critical)
			&& entry.OccurredAtUtcTicks > acknowledgedTicks, cancellationToken).ConfigureAwait(false);

		// Equal warning counts go to the source that sorts first. The result is null when the
		// window has no warnings.
		var warningSource = await entries.Where(entry => entry.Severity == ApplicationLogSeverity.Warning)
			.GroupBy(entry => entry.Source)
			.Select(group => new { Source = group.Key, Count = group.Count() })
			.OrderByDescending(row => row.Count).ThenBy(row => row.Source)
			.Select(row => row.Source)
			.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

		// This count reads the table without the window, so the empty state can tell "nothing
		// matches" from "nothing logged".
		var total = await context.ApplicationLogs.CountAsync(cancellationToken).ConfigureAwait(false);
		return new ApplicationLogSummary(
			bySeverity.Sum(row => row.Count),
			CountAt(ApplicationLogSeverity.Information),
			CountAt(ApplicationLogSeverity.Success),
			CountAt(ApplicationLogSeverity.Warning),
			CountAt(ApplicationLogSeverity.Error),
			CountAt(ApplicationLogSeverity.Critical),
			minute, alerts, warningSource, total);
	}

	/// <summary>Every source that has ever logged, for the Source filter's picker.</summary>
	public virtual async Task<IReadOnlyList<string>> ListSourcesAsync(
		CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		return await context.ApplicationLogs.AsNoTracking()
			.Select(entry => entry.Source).Distinct()
			.OrderBy(source => source)
			.ToListAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Row count of the whole log, ignoring every filter — the empty state tells these apart.</summary>
	public virtual async Task<int> CountAsync(CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		return await context.ApplicationLogs.CountAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Deletes rows older than <paramref name="olderThan"/>, then enough of the oldest rows to leave at most
	/// <paramref name="keepAtMost"/>; returns the number deleted. SQLite has no row-limited DELETE, so the
	/// oldest-rows step materializes the keys to delete and runs them as one id-keyed delete per batch.
	/// </summary>
	public virtual async Task<int> PruneAsync(
		DateTimeOffset olderThan, int keepAtMost, CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		var cutoff = olderThan.UtcTicks;
		// The age cutoff runs first, so the count below measures only what survived it.
		var removed = await context.ApplicationLogs.Where(entry => entry.OccurredAtUtcTicks < cutoff)
			.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);

		var total = await context.ApplicationLogs.CountAsync(cancellationToken).ConfigureAwait(false);
		// A negative keepAtMost is treated as 0, which removes every remaining row. For example,
		// 1,500 rows with keepAtMost 1,000 gives an excess of 500.
		var excess = total - Math.Max(keepAtMost, 0);
		if (excess <= 0) return removed;

		const int batch = 1_000;
		// Ordering by Id after time makes the choice among rows with equal timestamps
		// deterministic.
		var oldestKeys = await context.ApplicationLogs.AsNoTracking()
			.OrderBy(entry => entry.OccurredAtUtcTicks).ThenBy(entry => entry.Id)
			.Take(excess)
			.Select(entry => entry.Id)
			.ToListAsync(cancellationToken).ConfigureAwait(false);
		// Batches keep each IN list bounded. For example, 2,500 keys run as three deletes of
		// 1,000, 1,000 and 500.
		for (var start = 0; start < oldestKeys.Count; start += batch)
		{
			var idBatch = oldestKeys.Skip(start).Take(batch).ToArray();
			removed += await context.ApplicationLogs.Where(entry => idBatch.Contains(entry.Id))
				.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
		}
		return removed;
	}

	/// <summary>Deletes the whole log and reports how many rows went.</summary>
	public virtual async Task<int> ClearAsync(CancellationToken cancellationToken = default)
	{
		await using var context = _contextFactory.CreateDbContext();
		return await context.ApplicationLogs.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Applies the requested sort plus a tie-breaker that makes the order total, so Take always
	/// cuts at the same rows.
	/// </summary>
	private static IQueryable<ApplicationLogEntry> Ordered(
		IQueryable<ApplicationLogEntry> entries, ApplicationLogQuery query)
	{
		var descending = query.Descending;
		var ordered = query.SortBy switch
		{
			ApplicationLogSortField.Severity => descending
				? entries.OrderByDescending(entry => entry.Severity)
				: entries.OrderBy(entry => entry.Severity),
			ApplicationLogSortField.Source => descending
				? entries.OrderByDescending(entry => entry.Source)
				: entries.OrderBy(entry => entry.Source),
			ApplicationLogSortField.Category => descending
				? entries.OrderByDescending(entry => entry.Category)
				: entries.OrderBy(entry => entry.Category),
			ApplicationLogSortField.Message => descending
				? entries.OrderByDescending(entry => entry.Message)
				: entries.OrderBy(entry => entry.Message),
			_ => descending
				? entries.OrderByDescending(entry => entry.OccurredAtUtcTicks)
				: entries.OrderBy(entry => entry.OccurredAtUtcTicks),
		};

		// Non-time sorts break ties newest first and then by Id, so rows that share a sort value
		// keep a fixed order from page to page. A time sort breaks ties by Id alone, in the same
		// direction as the time sort.
		return query.SortBy != ApplicationLogSortField.Timestamp
			? ordered.ThenByDescending(entry => entry.OccurredAtUtcTicks).ThenByDescending(entry => entry.Id)
			: descending
				? ordered.ThenByDescending(entry => entry.Id)
				: ordered.ThenBy(entry => entry.Id);
	}

	/// <summary>Escapes a LIKE body so user text is matched literally by the database's pattern operator.</summary>
	internal static string EscapeLike(string text) =>
		text.Replace(LikeEscape.ToString(), $"{LikeEscape}{LikeEscape}", StringComparison.Ordinal)
			.Replace("%", $"{LikeEscape}%", StringComparison.Ordinal)
			.Replace("_", $"{LikeEscape}_", StringComparison.Ordinal);
}
