using System.Globalization;
using System.Text;
using Serilog.Core;
using Serilog.Events;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// The Serilog sink that puts what Allalin logs through <c>ILogger</c> into
/// Application Logs.
///
/// Serilog hands every event over with a <c>SourceContext</c> property naming
/// the type that logged it, and this sink reads off the <b>category</b> — Sync,
/// Transfers, Security — and the <b>source</b> — "Sftp Client" from
/// <c>SftpClient</c> — rather than asking callers for either. A type name that
/// matches none of the keywords below is filed under System.
/// </summary>
public sealed class ApplicationLogSink : ILogEventSink
{
    /// <summary>
    /// The shared sink. One instance for the lifetime of the process, because
    /// the log is app-wide.
    /// </summary>
    public static ApplicationLogSink Shared { get; } = new();

    /// <summary>
    /// How many events are held until a ledger is attached; beyond that the
    /// oldest is dropped.
    /// </summary>
    public const int EarlyBufferCapacity = 1000;

    /// <summary>
    /// Serilog's own property name for the logging type; an event without it counts as context-free
    /// in ShouldRecord and is filed under System with source "Allalin".
    /// </summary>
    private const string SourceContextProperty = "SourceContext";

    /// <summary>
    /// Contexts of the log's own code, left out so the ledger does not record
    /// itself.
    /// </summary>
    private static readonly string[] OwnContexts = ["Allalin.UI.ApplicationLog", "Allalin.UI.ViewModels.ApplicationLog"];

    /// <summary>
    /// Type-name keywords and the category they file a context under. The first
    /// match wins; a type name that matches none is filed under System.
    /// </summary>
    private static readonly (string Keyword, ApplicationLogCategory Category)[] CategoryKeywords =
    [
        ("Tunnel", ApplicationLogCategory.PortForwarding),
        ("PortForward", ApplicationLogCategory.PortForwarding),
        ("TcpRelay", ApplicationLogCategory.PortForwarding),

        ("Ssh", ApplicationLogCategory.Ssh),
        ("Terminal", ApplicationLogCategory.Ssh),
        ("Pty", ApplicationLogCategory.Ssh),
        ("Snippet", ApplicationLogCategory.Ssh),
        ("HostKey", ApplicationLogCategory.Ssh),
        ("KnownHosts", ApplicationLogCategory.Ssh),

        ("Vault", ApplicationLogCategory.Security),
        ("Credential", ApplicationLogCategory.Security),
        ("Recovery", ApplicationLogCategory.Security),
        ("Device", ApplicationLogCategory.Security),
        ("Pairing", ApplicationLogCategory.Security),
        ("SignIn", ApplicationLogCategory.Security),
        ("OAuth", ApplicationLogCategory.Security),
        ("Sharing", ApplicationLogCategory.Security),

        ("Sync", ApplicationLogCategory.Sync),
        ("Conflict", ApplicationLogCategory.Sync),
        ("Baseline", ApplicationLogCategory.Sync),

        ("Transfer", ApplicationLogCategory.Transfers),
        ("Upload", ApplicationLogCategory.Transfers),
        ("Download", ApplicationLogCategory.Transfers),
        ("Bandwidth", ApplicationLogCategory.Transfers),

        ("Workspace", ApplicationLogCategory.Workspaces),
        ("Connection", ApplicationLogCategory.Connections),
        ("Provider", ApplicationLogCategory.Connections),
        ("Broker", ApplicationLogCategory.Connections),
        ("Listing", ApplicationLogCategory.Connections),
        ("Drive", ApplicationLogCategory.Connections),
        ("FileList", ApplicationLogCategory.FileOperations),
        ("Folder", ApplicationLogCategory.FileOperations),
        ("FileAction", ApplicationLogCategory.FileOperations),
        ("Clipboard", ApplicationLogCategory.FileOperations),
        ("Drop", ApplicationLogCategory.FileOperations),
        ("Preview", ApplicationLogCategory.FileOperations),

        ("Settings", ApplicationLogCategory.Settings),
        ("Preference", ApplicationLogCategory.Settings),
        ("Appearance", ApplicationLogCategory.Settings),
        ("Language", ApplicationLogCategory.Settings),
    ];

    /// <summary>
    /// Type-name words whose CamelCase split reads wrongly as a Source, put
    /// right as acronyms.
    /// </summary>
    private static readonly Dictionary<string, string> Acronyms = new(StringComparer.Ordinal)
    {
        ["Ssh"] = "SSH",
        ["Sftp"] = "SFTP",
        ["Ftp"] = "FTP",
        ["Lan"] = "LAN",
        ["Pty"] = "PTY",
        ["Ui"] = "UI",
        ["Gcs"] = "GCS",
        ["Tcp"] = "TCP",
        ["O"] = "O",
    };

    /// <summary>
    /// Guards both _log and _early, so an event is either buffered or handed to a ledger, never
    /// lost between the two during Attach.
    /// </summary>
    private readonly object _sync = new();
    private readonly Queue<ApplicationLogEvent> _early = new();
    private ApplicationLog? _log;

    /// <summary>
    /// Hand over the ledger the page reads, and replay whatever was logged
    /// before it existed.
    /// </summary>
    public void Attach(ApplicationLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        ApplicationLogEvent[] waiting;
        lock (_sync)
        {
            _log = log;
            // Copied and cleared under the lock so replay can run outside it, and Record never
            // runs while _sync is held.
            waiting = [.. _early];
            _early.Clear();
        }
        // Replay keeps arrival order, oldest first. Events emitted while this loop runs go
        // straight to the ledger.
        foreach (ApplicationLogEvent early in waiting)
        {
            log.Record(early);
        }
    }

    /// <summary>
    /// Stop handing events to <paramref name="log"/>, if it is the attached
    /// ledger; later events are buffered again until the next attach.
    /// </summary>
    public void Detach(ApplicationLog log)
    {
        lock (_sync)
        {
            // Only the ledger that is attached can detach itself, so a stale ledger detaching late
            // cannot cut off its replacement.
            if (ReferenceEquals(_log, log))
            {
                _log = null;
            }
        }
    }

    /// <inheritdoc />
    public void Emit(LogEvent logEvent)
    {
        // ShouldRecord runs before Translate, so filtered events pay no translation cost.
        if (logEvent is null || !ShouldRecord(logEvent))
        {
            return;
        }
        ApplicationLogEvent translated;
        try
        {
            translated = Translate(logEvent);
        }
        catch (Exception)
        {
            // A sink must never throw into the logging pipeline; an event that
            // cannot be translated is dropped.
            return;
        }
        // Record is called after the lock is released, so a slow ledger does not block other
        // threads that are logging.
        ApplicationLog? target;
        lock (_sync)
        {
            target = _log;
            if (target is null)
            {
                // Bounded at EarlyBufferCapacity: the 1001st unattached event drops the oldest
                // one, so an app that never attaches a ledger still uses only fixed memory.
                if (_early.Count >= EarlyBufferCapacity)
                {
                    _early.Dequeue();
                }
                _early.Enqueue(translated);
                return;
            }
        }
        target.Record(translated);
    }

    /// <summary>
    /// What the ledger keeps. An event without a context is kept from
    /// Information up; one with a context only when it comes from Allalin's own
    /// code, not from the log itself, and from Warning up.
    /// </summary>
    internal static bool ShouldRecord(LogEvent logEvent)
    {
        string? context = SourceContextOf(logEvent);
        if (context is null)
        {
            return logEvent.Level >= LogEventLevel.Information;
        }
        // Library and framework contexts are never recorded, whatever their level.
        if (!context.StartsWith("Allalin.", StringComparison.Ordinal))
        {
            return false;
        }
        // Prefix match, so "Allalin.UI.ApplicationLog" also excludes ApplicationLogSink and
        // ApplicationLogText, which keeps the sink from logging itself in a loop.
        foreach (string own in OwnContexts)
        {
            if (context.StartsWith(own, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return logEvent.Level >= LogEventLevel.Warning;
    }

    /// <summary>Turns one Serilog event into a ledger entry.</summary>
    internal static ApplicationLogEvent Translate(LogEvent logEvent)
    {
        string? context = SourceContextOf(logEvent);
        ApplicationLogCategory category = CategoryOf(context);
        // Verbose and Debug can reach this only without a context, and ShouldRecord drops those
        // below Information, so they never appear in practice; they would fall through as
        // Information.
        ApplicationLogSeverity severity = logEvent.Level switch
        {
            LogEventLevel.Fatal => ApplicationLogSeverity.Critical,
            LogEventLevel.Error => ApplicationLogSeverity.Error,
            LogEventLevel.Warning => ApplicationLogSeverity.Warning,
            _ => ApplicationLogSeverity.Information,
        };
        string action = severity switch
        {
            ApplicationLogSeverity.Critical => "critical",
            ApplicationLogSeverity.Error => "error",
            ApplicationLogSeverity.Warning => "warning",
            _ => "info",
        };
        // Invariant culture keeps stored numbers and dates the same whatever UI language is set,
        // because translation happens only on display.
        string message = logEvent.RenderMessage(CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(message))
        {
            message = logEvent.Exception?.Message is { Length: > 0 } cause
                ? cause
                : "(no message)";
        }
        // The event code reads as category plus action, for example "sync.warning" or
        // "portforwards.error".
        return new ApplicationLogEvent(severity, category, SourceOf(context),
            category.ToString().ToLowerInvariant() + "." + action, message)
        {
            Details = context is null ? null : "Logged by " + context,
            Exception = logEvent.Exception,
        };
    }

    /// <summary>The Category a context's type name belongs to.</summary>
    internal static ApplicationLogCategory CategoryOf(string? sourceContext)
    {
        string? type = TypeNameOf(sourceContext);
        if (type is null)
        {
            return ApplicationLogCategory.System;
        }
        // Order matters: "SshTunnelService" contains both "Ssh" and "Tunnel", and it lands in
        // PortForwards only because "Tunnel" is listed first.
        foreach (var (keyword, category) in CategoryKeywords)
        {
            // Ordinal and case-sensitive, so "sync" in lower case does not match "Sync".
            if (type.Contains(keyword, StringComparison.Ordinal))
            {
                return category;
            }
        }
        return ApplicationLogCategory.System;
    }

    /// <summary>The Source a context reads as: "Sftp Client" from <c>SftpClient</c>.</summary>
    internal static string SourceOf(string? sourceContext)
    {
        string? type = TypeNameOf(sourceContext);
        if (type is null)
        {
            return "Allalin";
        }
        var words = new List<string>();
        var word = new StringBuilder();
        for (int i = 0; i < type.Length; i++)
        {
            char letter = type[i];
            // A new word starts at a capital only when the letter before it is not a capital, so a
            // run of capitals stays together: "OAuthClient" splits as "OAuth Client", and
            // "SftpClient" as "Sftp Client".
            if (word.Length > 0 && char.IsUpper(letter) && !char.IsUpper(type[i - 1]))
            {
                words.Add(word.ToString());
                word.Clear();
            }
            word.Append(letter);
        }
        if (word.Length > 0)
        {
            words.Add(word.ToString());
        }
        // Acronyms are fixed after the split, whole word only: "Sftp" becomes "SFTP", but "Sftps"
        // is left as it is.
        for (int j = 0; j < words.Count; j++)
        {
            if (Acronyms.TryGetValue(words[j], out string? acronym))
            {
                words[j] = acronym;
            }
        }
        return string.Join(' ', words);
    }

    /// <summary>
    /// The bare type name of a context: "Allalin.Core.Sync.SyncEngine`1+State"
    /// is <c>SyncEngine</c> — the namespace, generic arity and nesting stripped.
    /// Null when there is nothing to read a name off.
    /// </summary>
    private static string? TypeNameOf(string? sourceContext)
    {
        if (string.IsNullOrWhiteSpace(sourceContext))
        {
            return null;
        }
        string name = sourceContext;
        // The generic tick is stripped before the nesting "+", so "Engine`1+State" loses both
        // parts. The last dot is then searched only in the namespace part.
        int tick = name.IndexOf('`', StringComparison.Ordinal);
        if (tick >= 0)
        {
            name = name[..tick];
        }
        int nested = name.IndexOf('+', StringComparison.Ordinal);
        if (nested >= 0)
        {
            name = name[..nested];
        }
        int dot = name.LastIndexOf('.');
        // A context with no dot is already a bare type name and is returned whole.
        return dot < 0 ? name : name[(dot + 1)..];
    }

    private static string? SourceContextOf(LogEvent logEvent)
    {
        // Only a plain string scalar counts; any other property shape reads as no context.
        return logEvent.Properties.TryGetValue(SourceContextProperty, out LogEventPropertyValue? value)
            && value is ScalarValue { Value: string context }
                ? context
                : null;
    }
}
