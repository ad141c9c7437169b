namespace Allalin.Data;

/// <summary>
/// One append-only diagnostic event.
/// </summary>
public sealed class ApplicationLogEntry
{
    public const int MaximumSourceLength = 80;
    public const int MaximumEventCodeLength = 80;
    public const int MaximumLabelLength = 200;
    public const int MaximumTargetLength = 1000;
    public const int MaximumDetailsLength = 4000;
    public const int MaximumExceptionTypeLength = 300;
    public const int MaximumStackTraceLength = 12000;

    private ApplicationLogEntry()
    {
        Source = string.Empty;
        EventCode = string.Empty;
        Message = string.Empty;
    }

    /// <summary>Time-ordered.</summary>
    public Guid Id { get; private set; }

    /// <summary>When the event happened, as UTC ticks.</summary>
    public long OccurredAtUtcTicks { get; private set; }

    public DateTimeOffset OccurredAt => new(OccurredAtUtcTicks, TimeSpan.Zero);

    /// <summary>Independent of <see cref="Category"/>: a warning can be a lifecycle event.</summary>
    public ApplicationLogSeverity Severity { get; private set; }

    public ApplicationLogCategory Category { get; private set; }

    /// <summary>The producing component, such as <c>Worker</c>, <c>Administration</c>,
    /// <c>Relay</c>, <c>Allalin.Data</c> or <c>Allalin.Driver.PostgreSql</c>.</summary>
    public string Source { get; private set; }

    /// <summary>A stable dotted code such as <c>Schema.Compare.Completed</c>, so entries
    /// can be counted and filtered without parsing English.</summary>
    public string EventCode { get; private set; }

    public string Message { get; private set; }

    /// <summary>What the event concerns: an object name, file path or command.</summary>
    public string? Target { get; private set; }

    /// <summary>Structured detail as determined at the origin. Null when the event has none.</summary>
    public string? Details { get; private set; }

    public Guid? ConnectionId { get; private set; }

    /// <summary>The name of the connection at the time, kept because the connection can be
    /// deleted while its log entries remain and should still read as a name.</summary>
    public string? ConnectionLabel { get; private set; }

    public string? ExceptionType { get; private set; }

    public string? StackTrace { get; private set; }

    public int ProcessId { get; private set; }

    public int ThreadId { get; private set; }

    /// <summary>The last eight hexadecimal digits of <see cref="Id"/>, which a person can read,
    /// quote back in a bug report and find again in the log.</summary>
    public string ShortId
    {
        get
        {
            // The "N" format has 32 hex digits with no hyphens, so the last eight come from the
            // random tail of the id rather than its time prefix.
            string text = Id.ToString("N");

            return text[^8..];
        }
    }

    /// <summary>
    /// Builds an entry, redacting it on the way in: a secret that reaches a log is stored
    /// in a second place, kept separately from the connection it belonged to, and read by
    /// whoever opens log files. Redaction happens here so no caller can store an entry
    /// whose text has not been cleaned.
    /// </summary>
    public static ApplicationLogEntry Create(
        DateTimeOffset occurredAt,
        ApplicationLogSeverity severity,
        ApplicationLogCategory category,
        string source,
        string eventCode,
        string message,
        string? target = null,
        string? details = null,
        Guid? connectionId = null,
        string? connectionLabel = null,
        string? exceptionType = null,
        string? stackTrace = null,
        int processId = 0,
        int threadId = 0,
        IEnumerable<string>? knownSecrets = null)
    {
        // None and undefined numeric values are rejected, so stored entries always carry a real
        // severity.
        if (severity == ApplicationLogSeverity.Unknown || !Enum.IsDefined(severity))
        {
            throw new ArgumentOutOfRangeException(
                nameof(severity),
                severity,
                "A log entry must say how serious it is.");
        }

        if (category == ApplicationLogCategory.Unknown || !Enum.IsDefined(category))
        {
            throw new ArgumentOutOfRangeException(
                nameof(category),
                category,
                "A log entry must say which part of Allalin raised it.");
        }

        // Checked before redaction; redaction can still empty the value, which the placeholders
        // below cover.
        ArgumentException.ThrowIfNullOrWhiteSpace(source, nameof(source));
        ArgumentException.ThrowIfNullOrWhiteSpace(eventCode, nameof(eventCode));
        ArgumentException.ThrowIfNullOrWhiteSpace(message, nameof(message));

        // Empty strings are dropped before redaction, and the array is built once so the caller's
        // sequence is enumerated only once for all fields.
        var secrets = knownSecrets?.Where(secret => !string.IsNullOrEmpty(secret)).ToArray();
        // The message is redacted but never shortened, so it can exceed every other field's limit.
        string cleanMessage = ActivityRedactor.Redact(message, secrets);

        return new()
        {
            Id = Guid.CreateVersion7(),
            OccurredAtUtcTicks = occurredAt.UtcTicks,
            Severity = severity,
            Category = category,
            Source = Shorten(ActivityRedactor.Redact(source, secrets), MaximumSourceLength) is { Length: > 0 } s ? s : "[redacted]",
            EventCode = Shorten(ActivityRedactor.Redact(eventCode, secrets), MaximumEventCodeLength) is { Length: > 0 } e ? e : "[redacted]",
            Message = cleanMessage.Length == 0 ? "[redacted]" : cleanMessage,
            Target = Shorten(Optional(target, secrets), MaximumTargetLength),
            Details = OptionalLines(details, MaximumDetailsLength, secrets),
            ConnectionId = connectionId is { } id && id == Guid.Empty ? null : connectionId,
            ConnectionLabel = Shorten(Optional(connectionLabel, secrets), MaximumLabelLength),
            ExceptionType = Shorten(Optional(exceptionType, secrets), MaximumExceptionTypeLength),
            StackTrace = OptionalLines(stackTrace, MaximumStackTraceLength, secrets),
            ProcessId = processId,
            ThreadId = threadId,
        };
    }

    public override string ToString()
    {
        // Doubled braces print literal braces around the summary.
        return $"ApplicationLogEntry {{ {OccurredAt:O} {Severity} {Category} {Source} {EventCode}: {Message} }}";
    }

    /// <summary>
    /// Blank input and text that redacts to empty both become null, so an optional field is either
    /// null or has content.
    /// </summary>
    private static string? Optional(string? text, IEnumerable<string>? secrets)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        string cleaned = ActivityRedactor.Redact(text, secrets);

        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>
    /// Line breaks are kept for multi-line text such as stack traces; the length limit is passed to
    /// the redactor instead of Shorten.
    /// </summary>
    private static string? OptionalLines(string? text, int length, IEnumerable<string>? secrets)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        string cleaned = ActivityRedactor.RedactKeepingLines(text, length, secrets);

        return cleaned.Length == 0 ? null : cleaned;
    }

    private static string? Shorten(string? text, int length)
    {
        // Cuts one short of the limit so the ellipsis keeps the result exactly at the limit, e.g.
        // 90 characters with limit 80 become 79 plus "…".
        return text is not null && text.Length > length
            ? string.Concat(text.AsSpan(0, length - 1), "…")
            : text;
    }
}

/// <summary>
/// Which entries the viewer shows and in what order. Immutable; an empty set of severities
/// or categories means "all of them" rather than "none", because the latter would answer
/// every filter with nothing.
/// </summary>
public sealed record ApplicationLogQuery
{
    public const int DefaultLimit = 500;
    public const int MaximumLimit = 100_000;

    /// <summary>Every entry, capped at <see cref="MaximumLimit"/> rather than
    /// returning an unbounded result.</summary>
    public static ApplicationLogQuery Everything { get; } = new()
    {
        Limit = MaximumLimit,
    };

    /// <summary>Empty means any severity.</summary>
    public IReadOnlyCollection<ApplicationLogSeverity> Severities { get; init; } = [];

    /// <summary>Empty means any category.</summary>
    public IReadOnlyCollection<ApplicationLogCategory> Categories { get; init; } = [];

    /// <summary>A producing component; null or empty means any.</summary>
    public string? Source { get; init; }

    /// <summary>The connection the viewer is scoped to; null means every connection.</summary>
    public Guid? ConnectionId { get; init; }

    public DateTimeOffset? Since { get; init; }

    /// <summary>Inclusive, so the previous bucket's end and this bucket's start can share
    /// a boundary without a gap.</summary>
    public DateTimeOffset? Until { get; init; }

    /// <summary>Matched case-insensitively against the message, source, event code, target,
    /// details, connection label and exception type.</summary>
    public string? Search { get; init; }

    public ApplicationLogSortField SortBy { get; init; } = ApplicationLogSortField.Timestamp;

    /// <summary>Newest first by default, because a diagnostic viewer opens on what just happened.</summary>
    public bool Descending { get; init; } = true;

    public int Limit { get; init; } = DefaultLimit;

    /// <summary>
    /// Whether <paramref name="entry"/> satisfies this query, so the viewer can re-filter
    /// an entry it already holds without a round trip.
    /// </summary>
    public bool Matches(ApplicationLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // A severity filter is applied only when it has members, matching the rule that empty
        // means all.
        if (Severities is { Count: > 0 } && !Severities.Contains(entry.Severity))
        {
            return false;
        }

        if (Categories is { Count: > 0 } && !Categories.Contains(entry.Category))
        {
            return false;
        }

        // Source must match exactly, including case, unlike Search.
        if (!string.IsNullOrEmpty(Source) && !string.Equals(entry.Source, Source, StringComparison.Ordinal))
        {
            return false;
        }

        // An entry with no connection fails any connection filter.
        if (ConnectionId is { } id && entry.ConnectionId != id)
        {
            return false;
        }

        // Since is inclusive too: an entry exactly at either bound passes.
        if (Since is { } since && entry.OccurredAtUtcTicks < since.UtcTicks)
        {
            return false;
        }

        if (Until is { } until && entry.OccurredAtUtcTicks > until.UtcTicks)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(Search))
        {
            return true;
        }

        // Surrounding spaces are trimmed so they do not prevent a match.
        string text = Search.Trim();

        // ThreadId, ProcessId, StackTrace and Id are not searched; a short id quoted in a report
        // has to be found another way.
        return Contains(entry.Message, text)
            || Contains(entry.Source, text)
            || Contains(entry.EventCode, text)
            || Contains(entry.Target, text)
            || Contains(entry.Details, text)
            || Contains(entry.ConnectionLabel, text)
            || Contains(entry.ExceptionType, text);
    }

    private static bool Contains(string? field, string text)
    {
        // Null fields never match, so optional fields left empty do not satisfy a search.
        return field is not null
            && field.Contains(text, StringComparison.OrdinalIgnoreCase);
    }
}
