using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Allalin.UI.Drives;

/// <summary>
/// Whether something is actually mounted at a directory, asked of the operating system rather than
/// remembered from an earlier session — a drive a person mounted by hand, or one rclone left behind
/// after it crashed, looks exactly the same.
/// </summary>
internal static class MountTable
{
    internal static bool Contains(DrivePlatform platform, string mountPoint)
    {
        // A trailing separator is trimmed so the path compares equal to the one the system
        // reports.
        var wanted = Path.GetFullPath(mountPoint).TrimEnd(Path.DirectorySeparatorChar);

        try
        {
            if (platform == DrivePlatform.Linux)
            {
                // In mountinfo the fifth space-separated field is the mount point; shorter lines
                // are ignored.
                return File.Exists("/proc/self/mountinfo") && File.ReadLines("/proc/self/mountinfo")
                    .Select(line => line.Split(' '))
                    .Where(fields => fields.Length > 4)
                    .Any(fields => string.Equals(Unescape(fields[4]), wanted, StringComparison.Ordinal));
            }

            if (platform == DrivePlatform.MacOs)
            {
                // macOS mount prints lines of the form "device on /path (options)", so the path is
                // matched between " on " and " (".
                return ReadMountOutput().Any(line => line.Contains(
                    " on " + wanted + " (", StringComparison.Ordinal));
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
                or Win32Exception)
        {
            // A mount table that cannot be read counts as nothing mounted.
        }

        return false;
    }

    /// <summary>
    /// Decodes the octal escaping the kernel applies to spaces and other awkward characters, so
    /// <c>/mnt/My\040Drives</c> can be compared against the path Allalin actually asked for.
    /// </summary>
    internal static string Unescape(string field)
    {
        var text = new System.Text.StringBuilder(field.Length);

        for (int index = 0; index < field.Length; index++)
        {
            // A backslash followed by three digits is read as an octal code: \040 is 32, a space.
            // Anything else is copied unchanged.
            if (field[index] == '\\' && index + 3 < field.Length
                && int.TryParse(field.AsSpan(index + 1, 3), NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                text.Append((char)Convert.ToInt32(field.Substring(index + 1, 3), 8));
                // Skips the three digits just consumed.
                index += 3;
            }
            else
                text.Append(field[index]);
        }

        return text.ToString();
    }

    private static IEnumerable<string> ReadMountOutput()
    {
        var startInfo = new ProcessStartInfo("/sbin/mount")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        using var process = Process.Start(startInfo);

        if (process is null)
            return Array.Empty<string>();

        var output = process.StandardOutput.ReadToEnd();
        // The output is already read to its end; waiting up to 5 seconds only lets the process
        // finish exiting.
        process.WaitForExit(5000);

        return output.Split('\n');
    }
}
