namespace Allalin.Data;

/// <summary> What one row of the Activity tab records about something Allalin did. </summary>
/// <remarks>
/// The one invariant every field serves: the stored text can never leak a secret, because the
/// only way to build an entry is <see cref="ActivityLogEntry.Create"/>, which redacts the free text.
/// </remarks>
public sealed class ActivityLogEntry
{
    public const int MaximumLabelLength = 200;
    public const int MaximumSubjectLength = 1000;

    private ActivityLogEntry() => Message = string.Empty;

    public Guid Id { get; private set; }

    /// <summary> When it happened. </summary>
    public long OccurredAtUtcTicks { get; private set; }

    /// <summary> When it happened, as a value the app shows rather than stores. </summary>
    public DateTimeOffset OccurredAt => new(OccurredAtUtcTicks, TimeSpan.Zero);

    public ActivityKind Kind { get; private set; }

    public ActivityOutcome Outcome { get; private set; }

    /// <summary> The server it was about. Null when no server was in question. </summary>
    public Guid? ConnectionId { get; private set; }

    /// <summary> The server's display name as it was when this was written. </summary>
    public string? ConnectionLabel { get; private set; }

    public string? Subject { get; private set; }

    /// <summary> The one sentence the tab shows, already redacted. Never empty. </summary>
    public string Message { get; private set; }

    public static ActivityLogEntry Create(
        DateTimeOffset occurredAt,
        ActivityKind kind,
        ActivityOutcome outcome,
        string message,
        Guid? connectionId = null,
        string? connectionLabel = null,
        string? subject = null,
        IEnumerable<string>? knownSecrets = null)
    {
        if (kind == ActivityKind.Unknown || !Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "An activity must say what kind of thing it was.");
        }

        if (outcome == ActivityOutcome.Unknown || !Enum.IsDefined(outcome))
        {
            throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "An activity must say how it ended.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        var secrets = knownSecrets?.ToArray();
        var redacted = ActivityRedactor.Redact(message, secrets);

        // If redaction removed the whole sentence, say so rather than storing an empty row.
        return new ActivityLogEntry
        {
            Id = Guid.CreateVersion7(),
            OccurredAtUtcTicks = occurredAt.UtcTicks,
            Kind = kind,
            Outcome = outcome,
            ConnectionId = connectionId is { } id && id != Guid.Empty ? connectionId : null,
            ConnectionLabel = Shorten(Optional(connectionLabel, secrets), MaximumLabelLength),
            Subject = Shorten(Optional(subject, secrets), MaximumSubjectLength),
            Message = redacted.Length == 0 ? "[redacted]" : redacted,
        };
    }

    public override string ToString() =>
        $"ActivityLogEntry {{ {OccurredAt:O} {Kind} {Outcome} {ConnectionLabel} {Subject}: {Message} }}";

    private static string? Optional(string? text, IEnumerable<string>? secrets)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var redacted = ActivityRedactor.Redact(text, secrets);
        return redacted.Length == 0 ? null : redacted;
    }

    private static string? Shorten(string? text, int length)
        => text is not null && text.Length > length ? text[..(length - 1)] + "…" : text;
}
