using System.Reflection;
using System.Runtime.InteropServices;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Builds the per-run properties a telemetry session starts with: the application's
/// version, the operating system and the process architecture.
/// </summary>
public static class TelemetrySession
{
    public const string UnknownAppVersion = "0.0.0";

    public static TelemetrySessionContext ForThisApp() =>
        TelemetrySessionContext.StartSession(VersionText(), Platform(), Architecture());

    private static string VersionText()
    {
        // Any version text that fails the check below is sent as UnknownAppVersion rather than
        // left out.
        if (AppVersion.OfAssembly(typeof(TelemetrySession).Assembly) is { } version
            && version.ToString() is { } text && IsUsable(text))
        {
            return text;
        }

        return UnknownAppVersion;
    }

    // Only a short version made of ASCII letters, digits, dots and hyphens, starting
    // with a digit, is sent; anything else is reported as unknown.
    private static bool IsUsable(string candidate) =>
        candidate.Length is > 0 and <= 32 && char.IsAsciiDigit(candidate[0]) &&
        HoldsOnlyVersionCharacters(candidate);

    private static bool HoldsOnlyVersionCharacters(string candidate)
    {
        foreach (var character in candidate)
        {
            var allowed = char.IsAsciiLetterOrDigit(character) || character is '-' or '.';
            if (!allowed)
            {
                return false;
            }
        }
        return true;
    }

    private static TelemetryOsPlatform Platform()
    {
        if (OperatingSystem.IsWindows())
        {
            return TelemetryOsPlatform.Windows;
        }

        if (OperatingSystem.IsMacOS())
        {
            return TelemetryOsPlatform.MacOs;
        }

        // Everything that is neither Windows nor macOS, FreeBSD included, is reported as Linux.
        return TelemetryOsPlatform.Linux;
    }

    private static TelemetryArchitecture Architecture() =>
        RuntimeInformation.ProcessArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => TelemetryArchitecture.X64,
            System.Runtime.InteropServices.Architecture.X86 => TelemetryArchitecture.X86,
            System.Runtime.InteropServices.Architecture.Arm64 => TelemetryArchitecture.Arm64,
            _ => TelemetryArchitecture.Unknown
        };
}
