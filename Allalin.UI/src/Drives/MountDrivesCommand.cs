namespace Allalin.UI.Drives;

/// <summary>
/// The command that starts this application again to mount its drives.
/// </summary>
public sealed record MountDrivesCommand(string FileName, IReadOnlyList<string> Arguments)
{
    public const string Switch = "--mount-drives";

    public static MountDrivesCommand? ForThisProcess()
    {
        return For(
            Environment.ProcessPath,
            Environment.GetEnvironmentVariable("APPIMAGE"),
            Environment.GetEnvironmentVariable("FLATPAK_ID"),
            System.Reflection.Assembly.GetEntryAssembly()?.Location);
    }

    /// <remarks>
    /// A Flatpak is started through <c>flatpak run</c>, and an AppImage through
    /// the file it was launched from rather than the process path inside its mount.
    /// </remarks>
    internal static MountDrivesCommand? For(
        string? processPath,
        string? appImage,
        string? flatpakId,
        string? entryAssembly)
    {
        if (!string.IsNullOrWhiteSpace(flatpakId))
        {
            // Inside a sandbox the process path is not something the host can launch, so the app
            // is started again by its ID.
            return new MountDrivesCommand("flatpak", ["run", flatpakId, Switch]);
        }

        if (!string.IsNullOrWhiteSpace(appImage))
        {
            // APPIMAGE is checked after FLATPAK_ID, so a Flatpak wins when both are set.
            return new MountDrivesCommand(appImage, [Switch]);
        }

        if (string.IsNullOrWhiteSpace(processPath))
        {
            return null;
        }

        // 'dotnet' needs the entry assembly to know what to run.
        if (string.Equals(
                Path.GetFileNameWithoutExtension(processPath),
                "dotnet",
                StringComparison.OrdinalIgnoreCase))
        {
            // Without an entry assembly, 'dotnet' alone would not run this app, so no command is
            // returned.
            return string.IsNullOrWhiteSpace(entryAssembly)
                ? null
                : new MountDrivesCommand(processPath, [entryAssembly, Switch]);
        }

        return new MountDrivesCommand(processPath, [Switch]);
    }
}
