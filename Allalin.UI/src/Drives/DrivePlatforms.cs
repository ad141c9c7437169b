/*
 * Reports the running operating system as a DrivePlatform value, checking Windows, then macOS,
 * then Linux or FreeBSD.
 */
namespace Allalin.UI.Drives;

public static class DrivePlatforms
{
    /// <summary>
    /// FreeBSD is counted as Linux, and any other system gives Unknown.
    /// </summary>
    public static DrivePlatform Current =>
        OperatingSystem.IsWindows()
            ? DrivePlatform.Windows
            : OperatingSystem.IsMacOS()
                ? DrivePlatform.MacOs
                : OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD()
                    ? DrivePlatform.Linux
                    : DrivePlatform.Unknown;
}
