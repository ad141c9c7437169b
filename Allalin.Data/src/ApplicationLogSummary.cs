namespace Allalin.Data;

/// <summary>
/// Entry counts behind the Logs view's status line, computed over exactly the entries a query matched - so
/// the page's header chips and its counter stay one consistent account. Level and acknowledgement are not
/// query parameters, so both are counted independently of any filter.
/// </summary>
public sealed record ApplicationLogSummary(
	int Total,
	int Information,
	int Successes,
	int Warnings,
	int Errors,
	int Critical,
	int LastMinute,
	int UnacknowledgedErrors,
	string? TopWarningSource,
	int Stored)
{
	/// <summary>Used when there is no database to count from - the pre-connection and degraded layouts.</summary>
	public static ApplicationLogSummary Empty { get; } = new(0, 0, 0, 0, 0, 0, 0, 0, null, 0);

	/// <summary>
	/// Warnings are not part of this sum, so a status line showing "errors" from this value stays
	/// at zero when only warnings were logged.
	/// </summary>
	public int ErrorsAndCritical => Errors + Critical;
}
