/*
 * Turns application log entries into CSV or JSON, streaming them from an async sequence into a
 * caller-owned stream and returning how many entries were written. WriteAsync picks the CSV or
 * JSON writer by format, and the file name and MIME helpers use the same format switch. Both
 * writers and the single-entry ToJson and ToText renderings share Timestamp, and the JSON paths
 * share WriteEntry, so an entry reads the same in a file export as in a copied entry. Each field
 * passes through CsvField before it goes into a CSV cell.
 */
namespace Allalin.UI;

using System.Globalization;
using System.Text;
using System.Text.Json;
using Allalin.Data;

/// <summary>Encodes application log entries for its two supported exchange formats.</summary>
public static class ApplicationLogExporter {
    /// <summary>Stable RFC 4180 column order.</summary>
    public static readonly IReadOnlyList<string> CsvColumns = [
        "Id", "Timestamp (UTC)", "Severity", "Category", "Source", "Event", "Message", "Target",
        "Details", "Connection", "Connection Id", "Exception", "Stack Trace", "Process Id", "Thread Id"
    ];

    /// <summary>
    /// No byte order mark is emitted, so exported files and the string decoded in ToJson start
    /// directly with content.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Any format other than Csv is treated as JSON here and in MimeTypeOf and WriteAsync.
    /// </summary>
    public static string ExtensionOf(ApplicationLogExportFormat format) =>
        format is ApplicationLogExportFormat.Csv ? "csv" : "json";

    public static string MimeTypeOf(ApplicationLogExportFormat format) =>
        format is ApplicationLogExportFormat.Csv ? "text/csv" : "application/json";

    /// <summary>UTC, filesystem-safe and sortable, e.g. allalin-logs-20260519-135959.</summary>
    public static string SuggestedFileName(ApplicationLogExportFormat format, DateTimeOffset now) =>
        "allalin-logs-" + now.ToUniversalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
        "." + ExtensionOf(format);

    /// <summary>Streams an export without buffering the full history in memory.</summary>
    public static Task<int> WriteAsync(
            ApplicationLogExportFormat format,
            IAsyncEnumerable<ApplicationLogEntry> entries,
            Stream output,
            CancellationToken cancellationToken = default) =>
        format is ApplicationLogExportFormat.Csv
            ? WriteCsvAsync(entries, output, cancellationToken)
            : WriteJsonAsync(entries, output, cancellationToken);

    /// <summary>
    /// Writes CSV with CRLF line endings. Fields that would be interpreted as formulas
    /// are literalised so remote error text cannot become an executable spreadsheet cell.
    /// </summary>
    public static async Task<int> WriteCsvAsync(
            IAsyncEnumerable<ApplicationLogEntry> entries,
            Stream output,
            CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(output);
        var count = 0;
        // leaveOpen keeps the caller's stream usable after the writer is disposed. The CRLF
        // NewLine makes every WriteLineAsync end a record the way RFC 4180 expects.
        await using var writer = new StreamWriter(output, Utf8, 65536, leaveOpen: true) { NewLine = "\r\n" };
        // The header names contain no comma, quote or line break, so they are joined raw without
        // CsvField.
        await writer.WriteLineAsync(string.Join(',', CsvColumns)).ConfigureAwait(false);
        await foreach (var entry in entries.WithCancellation(cancellationToken).ConfigureAwait(false)) {
            // The field order must stay aligned with CsvColumns. A null ConnectionId yields a null
            // string, which CsvField turns into an empty cell.
            var fields = new[] {
                entry.Id.ToString(), Timestamp(entry), entry.Severity.ToString(), entry.Category.ToString(),
                entry.Source, entry.EventCode, entry.Message, entry.Target, entry.Details, entry.ConnectionLabel,
                entry.ConnectionId?.ToString(), entry.ExceptionType, entry.StackTrace,
                entry.ProcessId.ToString(CultureInfo.InvariantCulture),
                entry.ThreadId.ToString(CultureInfo.InvariantCulture)
            };
            // Commas go only between fields, so a row of 15 values has 14 separators and no
            // trailing comma.
            for (var i = 0; i < fields.Length; i++) {
                if (i > 0) await writer.WriteAsync(',').ConfigureAwait(false);
                await writer.WriteAsync(CsvField(fields[i])).ConfigureAwait(false);
            }
            await writer.WriteLineAsync().ConfigureAwait(false);
            count++;
        }
        // Flushing here applies the cancellation token; the disposal that follows would otherwise
        // flush without it.
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        return count;
    }

    /// <summary>Writes an indented JSON object containing ISO UTC timestamps and the exported entry count.</summary>
    public static async Task<int> WriteJsonAsync(
            IAsyncEnumerable<ApplicationLogEntry> entries,
            Stream output,
            CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(output);
        var count = 0;
        // Utf8JsonWriter buffers output until flushed, so the flushes below decide when bytes
        // reach the stream.
        await using var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true });
        writer.WriteStartObject();
        // The export time is taken from the clock when writing starts, in round-trip "O" format.
        writer.WriteString("exportedAt", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        writer.WriteStartArray("entries");
        await foreach (var entry in entries.WithCancellation(cancellationToken).ConfigureAwait(false)) {
            WriteEntry(writer, entry);
            count++;
            // Flushing once more than 32 KiB is pending keeps memory bounded no matter how many
            // entries the sequence yields.
            if (writer.BytesPending > 32 * 1024) await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        writer.WriteEndArray();
        // The count comes after the array because it is only known once enumeration finishes.
        writer.WriteNumber("count", count);
        writer.WriteEndObject();
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        return count;
    }

    /// <summary>A complete one-entry JSON document suitable for the copy command.</summary>
    public static string ToJson(ApplicationLogEntry entry) {
        ArgumentNullException.ThrowIfNull(entry);
        using var buffer = new MemoryStream();
        // The writer lives in its own using block so that disposing it flushes into the buffer
        // before ToArray; otherwise the buffer could still be empty.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
            WriteEntry(writer, entry);
        return Utf8.GetString(buffer.ToArray());
    }

    /// <summary>A human-paste-friendly rendering used by the copy-entry command.</summary>
    public static string ToText(ApplicationLogEntry entry) {
        ArgumentNullException.ThrowIfNull(entry);
        // The first line has the form "timestamp [Severity] Source (Event): Message".
        var builder = new StringBuilder()
            .Append(Timestamp(entry)).Append(" [").Append(entry.Severity).Append("] ")
            .Append(entry.Source).Append(" (").Append(entry.EventCode).Append("): ").AppendLine(entry.Message);
        // Optional parts get their own lines only when present. Details and stack trace are
        // appended without a label.
        if (entry.Target is not null) builder.Append("Target: ").AppendLine(entry.Target);
        if (entry.ConnectionLabel is not null) builder.Append("Connection: ").AppendLine(entry.ConnectionLabel);
        if (entry.Details is not null) builder.AppendLine(entry.Details);
        if (entry.StackTrace is not null) builder.AppendLine(entry.StackTrace);
        // TrimEnd drops the trailing newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Null or empty input becomes an empty cell. A leading formula character gets an apostrophe,
    /// so "=SUM(A1)" becomes "'=SUM(A1)". A value with a comma, quote or line break is then quoted
    /// with inner quotes doubled, so a"b becomes "a""b".
    /// </summary>
    internal static string CsvField(string value) {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Apostrophe is a valid CSV character, not part of a separator, so it is a robust non-semantic neutralizer.
        if (value[0] is '=' or '+' or '-' or '@' or '\t' or '\r') value = "'" + value;
        if (value.IndexOfAny([',', '"', '\r', '\n']) < 0) return value;
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Formatted to millisecond precision with a literal Z suffix. The value is not converted, so
    /// it relies on OccurredAt already being UTC.
    /// </summary>
    private static string Timestamp(ApplicationLogEntry entry) =>
        entry.OccurredAt.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// The id through message and the process and thread ids are always written. Optional values
    /// are left out instead of written as null.
    /// </summary>
    private static void WriteEntry(Utf8JsonWriter writer, ApplicationLogEntry entry) {
        writer.WriteStartObject();
        writer.WriteString("id", entry.Id);
        writer.WriteString("timestamp", Timestamp(entry));
        writer.WriteString("severity", entry.Severity.ToString());
        writer.WriteString("category", entry.Category.ToString());
        writer.WriteString("source", entry.Source);
        writer.WriteString("event", entry.EventCode);
        writer.WriteString("message", entry.Message);
        WriteOptional(writer, "target", entry.Target);
        WriteOptional(writer, "details", entry.Details);
        WriteOptional(writer, "connection", entry.ConnectionLabel);
        // connectionId is written only when the entry has one.
        if (entry.ConnectionId is { } connectionId) writer.WriteString("connectionId", connectionId);
        WriteOptional(writer, "exception", entry.ExceptionType);
        WriteOptional(writer, "stackTrace", entry.StackTrace);
        writer.WriteNumber("processId", entry.ProcessId);
        writer.WriteNumber("threadId", entry.ThreadId);
        writer.WriteEndObject();
    }

    private static void WriteOptional(Utf8JsonWriter writer, string name, string? value) {
        if (value is not null) writer.WriteString(name, value);
    }
}
