using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Allalin.UI;

/// <summary>
/// Shows notifications in macOS Notification Centre through <c>osascript</c>'s
/// <c>display notification</c>.
/// </summary>
/// <remarks>
/// A notification shown this way has no identifier and reports no activation, so
/// <see cref="ShowAsync"/> resolves to <see langword="null"/>.
/// </remarks>
public sealed class MacOsNotifier : SystemNotifier
{
    private readonly ILogger<MacOsNotifier> _logger;

    /// <summary>Creates a notifier.</summary>
    public MacOsNotifier(ILogger<MacOsNotifier> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <inheritdoc />
    public override string Description => "macOS Notification Centre";

    /// <inheritdoc />
    public override async Task<long?> ShowAsync(NativeNotification notification, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notification);

        var start = new ProcessStartInfo("osascript") { UseShellExecute = false, RedirectStandardError = true };
        start.ArgumentList.Add("-e");
        start.ArgumentList.Add($"display notification {Quoted(notification.Message)} with title {Quoted(notification.Title)}");

        using var process = Process.Start(start) ?? throw new InvalidOperationException("osascript did not start.");
        var errors = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        if (process.ExitCode != 0)
        {
            _logger.LogWarning("Notification Centre did not show \"{Title}\": {Errors}", notification.Title, errors.Trim());
        }

        return null;
    }

    /// <summary>An AppleScript string literal.</summary>
    private static string Quoted(string text) =>
        "\"" + text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
}
