using System;
using System.Globalization;
using Allalin.Data;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One displayed row of the application log, and the entry the inspector shows. Every rendered
/// field has its own plain property so a row is bound by path.
/// </summary>
public sealed class ApplicationLogEntryViewModel : ViewModelBase
{
    public ApplicationLogEntryViewModel(ApplicationLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Entry = entry;
    }

    /// <summary>The wrapped stored entry.</summary>
    public ApplicationLogEntry Entry { get; }

    public Guid Id => Entry.Id;

    /// <summary>Local wall-clock time.</summary>
    public string TimeText => Entry.OccurredAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Exact timestamp, for the tooltip and the inspector.</summary>
    public string TimeTooltip => Entry.OccurredAt.ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'", CultureInfo.InvariantCulture);

    public string SeverityText => ApplicationLogText.SeverityOf(Entry.Severity);

    public string CategoryText => ApplicationLogText.CategoryOf(Entry.Category);

    public string Source => Entry.Source;

    /// <summary>The module and the event it recorded.</summary>
    public string SourceTooltip => Entry.Source + " · " + Entry.EventCode;

    public string Message => Entry.Message;

    /// <summary>What the entry was about, else its details.</summary>
    public string Details => Entry.Target ?? Entry.Details ?? string.Empty;

    public string ConnectionText => Entry.ConnectionLabel ?? string.Empty;

    public string ProcessText => $"{Entry.ProcessId} / {Entry.ThreadId}";

    public bool HasStackTrace => Entry.StackTrace is not null;

    /// <summary>The exception and where it was thrown.</summary>
    public string StackTraceText => Entry.ExceptionType is { } type ? type + Environment.NewLine + Entry.StackTrace : Entry.StackTrace ?? string.Empty;

    public bool IsSuccess => Entry.Severity == ApplicationLogSeverity.Success;

    public bool IsWarning => Entry.Severity == ApplicationLogSeverity.Warning;

    public bool IsError => Entry.Severity is ApplicationLogSeverity.Error or ApplicationLogSeverity.Critical;

    public bool IsCritical => Entry.Severity == ApplicationLogSeverity.Critical;
}
