namespace Allalin.Core;

/// <summary>The process architecture a telemetry session runs as.</summary>
public enum TelemetryArchitecture
{
    /// <summary>
    /// Unknown is the zero default; no session starts with it.
    /// </summary>
    Unknown,
    X64,
    X86,
    Arm64,
}
