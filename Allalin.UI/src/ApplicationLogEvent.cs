using System;
using System.Collections.Generic;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// One thing Allalin did that someone might ask about afterwards — the unit
/// <see cref="ApplicationLog.Record"/> takes, named for the fields rather than positionally so a call site
/// reads as what it records rather than as an argument order to remember.
/// </summary>
public sealed class ApplicationLogEvent
{
    public ApplicationLogEvent(ApplicationLogSeverity severity, ApplicationLogCategory category, string source, string eventCode, string message)
    {
        // Source, code and message are all part of the duplicate key and the stored row, so none
        // may be blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(eventCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        Severity = severity;
        Category = category;
        Source = source;
        EventCode = eventCode;
        Message = message;
    }

    public ApplicationLogSeverity Severity { get; }
    public ApplicationLogCategory Category { get; }
    public string Source { get; }
    public string EventCode { get; }

    /// <summary>The sentence the screen leads with — plain English, no stack trace.</summary>
    public string Message { get; }

    /// <summary>What the operation acted on — a path, a host, a query — kept apart so a screen can say both.</summary>
    public string? Target { get; init; }

    /// <summary>The connection it concerned, if any — the connection's display name is resolved from this when stored.</summary>
    public Guid? ConnectionId { get; init; }

    /// <summary>
    /// The human-readable name of the session, when the caller is about to or has just disposed it — set
    /// explicitly rather than left to a lookup, because a lookup for a disposed session finds nothing and
    /// the entry would carry no name at all.
    /// </summary>
    public string? ConnectionLabel { get; init; }

    /// <summary>The failure, if one is being recorded — its text is kept apart from the message.</summary>
    public Exception? Exception { get; init; }

    /// <summary>
    /// Credentials specific to this event — a password the operation was given, a URL with a token in it —
    /// that the generic redaction cannot have learned from settings; handed on so they are redacted before
    /// anything is stored.
    /// </summary>
    public IReadOnlyCollection<string>? Secrets { get; init; }

    /// <summary>
    /// The longer note behind the message — what recovery found, what was retried — kept apart so a row
    /// stays one line; when omitted and <see cref="Exception"/> is set, the failure's own message is kept
    /// here.
    /// </summary>
    public string? Details { get; init; }

    /// <summary>
    /// Only the classifying fields are shown, leaving out message, details, target and any secrets.
    /// </summary>
    public override string ToString() => $"ApplicationLogEvent {{ {Severity} {Category} {Source} {EventCode} }}";
}
