using Serilog;
using Serilog.Events;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Sets up the process-wide Serilog logger: a daily log file in the data folder, and Application
/// Logs through <see cref="ApplicationLogSink.Shared"/>, which holds early events until the
/// database is ready.
/// </summary>
internal static class LoggingConfiguration
{
    public static void Initialize()
    {
        AppDataPaths.EnsureLogsDirectoryExists();

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            // The framework's own chatter, every SQL command included, stays out unless it warns.
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            // Shared, because a second launch writes its hand-over to the same file while the first runs.
            .WriteTo.File(AppDataPaths.GetLogFilePathTemplate(), rollingInterval: RollingInterval.Day, shared: true)
            .WriteTo.Sink(ApplicationLogSink.Shared)
            .CreateLogger();
    }
}
