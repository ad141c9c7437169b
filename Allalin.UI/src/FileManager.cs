using System.ComponentModel;
using System.Diagnostics;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// Shows a volume's local directory in the machine's own file manager - so a person can
/// look at the files behind a local connection in the programme they already use for
/// folders, the way every other application's "show in folder" does.
/// </summary>
/// <remarks>
/// Only a folder that exists on disk can be opened; anything else is declined.
/// </remarks>
public static class FileManager
{
    /// <summary>The text naming the action.</summary>
    public static string OpenText => Localized.Of("Open in File Manager");

    /// <summary>
    /// Opens <paramref name="folder"/> in the file manager.
    /// </summary>
    /// <returns>
    /// Whether the open succeeded - <see langword="false"/> when the folder is gone or the
    /// application that opens folders cannot be started.
    /// </returns>
    public static bool Open(string folder)
    {
        // A blank or missing folder is declined before any process starts, so the file manager is
        // never asked to open something that is not there and the caller gets false rather than an
        // error window.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return false;
        }

        // Only these two exceptions mean the launcher cannot run; any other failure still
        // propagates to the caller.
        try
        {
            using Process? started = Process.Start(StartInfoFor(Path.GetFullPath(folder)));
            // Process.Start can return null without throwing, which is still treated as a failed
            // open.
            return started is not null;
        }
        catch (Exception exception)
            when (exception is Win32Exception or InvalidOperationException)
        {
            // No application opens folders here, or the one that does cannot be started.
            return false;
        }
    }

    /// <summary>
    /// Which application opens a folder on this machine. Internal so a test can reason
    /// about it without launching anything.
    /// </summary>
    internal static ProcessStartInfo StartInfoFor(string folder) => new(
        OperatingSystem.IsWindows() ? "explorer.exe"
        : OperatingSystem.IsMacOS() ? "open"
        : "xdg-open")
    {
        UseShellExecute = false,

        // The folder is a list entry rather than arguments joined into one string, so a
        // name with spaces or quotes in it reaches the application as one argument.
        ArgumentList = { folder }
    };
}
