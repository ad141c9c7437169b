using System;
using System.Runtime.InteropServices;

namespace Allalin.Core;

/// <summary>
/// The one place this library reads "what machine is this, really" from the OS - both
/// pieces <see cref="TelemetrySessionContext.StartSession"/> leaves to a caller (the platform and the
/// architecture), and the one fallback rule a caller would otherwise have to get right itself
/// (<see cref="UnknownAppVersion"/>). Keeping both here means "the right values" has exactly one
/// definition, not one per call site.
///
/// Unknown is a value here, not a thrown exception: a platform or architecture this library was never
/// taught to recognise comes back as Unknown.
/// </summary>
public static class TelemetryEnvironment
{
    /// <summary>
    /// Used in place of a build's own version when a session could not be started with it - 0.0.0
    /// itself, never a guessed-at real number.
    /// </summary>
    public const string UnknownAppVersion = "0.0.0";

    public static TelemetryOsPlatform DetectPlatform()
    {
        if (OperatingSystem.IsWindows()) return TelemetryOsPlatform.Windows;
        if (OperatingSystem.IsMacOS()) return TelemetryOsPlatform.MacOs;
        if (OperatingSystem.IsLinux()) return TelemetryOsPlatform.Linux;
        return TelemetryOsPlatform.Unknown;
    }

    /// <summary>
    /// The running process's own architecture, as <see cref="TelemetrySessionContext"/> wants it - not
    /// the host's: a 32-bit process on a 64-bit machine reports 32-bit, because that is the build this
    /// session actually belongs to.
    /// </summary>
    public static TelemetryArchitecture DetectArchitecture()
    {
        // Architectures outside these three, Arm among them, come back as Unknown, and
        // TryStartSession then starts no session.
        return RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => TelemetryArchitecture.X64,
            Architecture.X86 => TelemetryArchitecture.X86,
            Architecture.Arm64 => TelemetryArchitecture.Arm64,
            _ => TelemetryArchitecture.Unknown,
        };
    }

    /// <summary>
    /// Starts a session, never throwing into the caller - a telemetry problem is never worth failing
    /// the product over. When <paramref name="appVersion"/> is refused, the session is started with
    /// <see cref="UnknownAppVersion"/> instead. When either the platform or the architecture is unknown,
    /// or no session could be started at all, <see langword="null"/> is returned and the caller simply
    /// has no telemetry session - never a guessed-at one.
    /// </summary>
    public static TelemetrySessionContext? TryStartSession(string appVersion)
    {
        var platform = DetectPlatform();
        var architecture = DetectArchitecture();

        // Returns null for an unrecognised host rather than reporting a guessed platform.
        if (platform == TelemetryOsPlatform.Unknown || architecture == TelemetryArchitecture.Unknown)
        {
            return null;
        }

        // The second attempt runs only if the first threw. If that one fails too, the result is
        // null.
        return StartOrNull(appVersion, platform, architecture)
            ?? StartOrNull(UnknownAppVersion, platform, architecture);
    }

    private static TelemetrySessionContext? StartOrNull(
        string appVersion,
        TelemetryOsPlatform platform,
        TelemetryArchitecture architecture)
    {
        try
        {
            return TelemetrySessionContext.StartSession(appVersion, platform, architecture);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
