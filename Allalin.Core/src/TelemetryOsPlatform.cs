namespace Allalin.Core;

/// <summary>The operating system a telemetry session runs on.</summary>
public enum TelemetryOsPlatform
{
    /// <summary>
    /// Unknown is the zero default; no session starts with it.
    /// </summary>
    Unknown,
    Windows,
    MacOs,
    Linux,
}
