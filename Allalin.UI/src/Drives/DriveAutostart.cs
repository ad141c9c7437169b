using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Allalin.UI.Drives;

/// <summary>
/// The login item that starts Allalin with <see cref="MountDrivesCommand.Switch"/>, so drives come back
/// when the person logs in: an XDG autostart entry on Linux and FreeBSD, a LaunchAgent on macOS and a
/// Run value on Windows.
/// </summary>
public abstract class DriveAutostart
{
    /// <summary>The name the login item is registered under.</summary>
    public const string ItemName = SystemNotifier.ApplicationId + ".mount-drives";

    /// <summary>Whether the login item is registered.</summary>
    public abstract bool IsRegistered { get; }

    /// <summary>Registers the login item to run <paramref name="command"/>, replacing an earlier one.</summary>
    public abstract void Register(MountDrivesCommand command);

    /// <summary>Removes the login item; nothing happens when there is none.</summary>
    public abstract void Unregister();

    /// <summary>The login item of this operating system, or <see langword="null"/> where there is none.</summary>
    public static DriveAutostart? ForThisPlatform()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            return new RunKeyAutostart();
        }

        if (OperatingSystem.IsMacOS())
        {
            return new FileAutostart(Path.Combine(home, "Library", "LaunchAgents", ItemName + ".plist"), LaunchAgent);
        }

        if (OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD())
        {
            var configuration = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var folder = string.IsNullOrWhiteSpace(configuration) ? Path.Combine(home, ".config") : configuration;
            return new FileAutostart(Path.Combine(folder, "autostart", ItemName + ".desktop"), DesktopEntry);
        }

        return null;
    }

    /// <summary>An XDG autostart desktop entry.</summary>
    internal static string DesktopEntry(MountDrivesCommand command) =>
        new StringBuilder()
            .Append("[Desktop Entry]\n")
            .Append("Type=Application\n")
            .Append("Name=").Append(SystemNotifier.ApplicationName).Append(" drives\n")
            .Append("Exec=").Append(string.Join(' ', new[] { command.FileName }.Concat(command.Arguments).Select(ExecQuoted))).Append('\n')
            .Append("NoDisplay=true\n")
            .Append("X-GNOME-Autostart-enabled=true\n")
            .ToString();

    /// <summary>A launchd property list that runs the command once at login.</summary>
    internal static string LaunchAgent(MountDrivesCommand command) =>
        new XDocument(
            new XDocumentType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null),
            new XElement("plist", new XAttribute("version", "1.0"),
                new XElement("dict",
                    new XElement("key", "Label"), new XElement("string", ItemName),
                    new XElement("key", "ProgramArguments"),
                    new XElement("array", new[] { command.FileName }.Concat(command.Arguments).Select(argument => new XElement("string", argument))),
                    new XElement("key", "RunAtLoad"), new XElement("true")))).ToString();

    /// <summary>An argument of a desktop entry's Exec key, quoted where it holds anything but plain characters.</summary>
    private static string ExecQuoted(string argument) =>
        argument.Length > 0 && argument.All(character => char.IsAsciiLetterOrDigit(character) || "-_./=".Contains(character))
            ? argument
            : "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`").Replace("$", "\\$") + "\"";

    /// <summary>A login item that is one file, written whole.</summary>
    private sealed class FileAutostart(string path, Func<MountDrivesCommand, string> contents) : DriveAutostart
    {
        public override bool IsRegistered => File.Exists(path);

        public override void Register(MountDrivesCommand command)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, contents(command));
        }

        public override void Unregister() => File.Delete(path);
    }

    /// <summary>A value under the current user's Run key.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private sealed class RunKeyAutostart : DriveAutostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public override bool IsRegistered
        {
            get
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return key?.GetValue(ItemName) is not null;
            }
        }

        public override void Register(MountDrivesCommand command)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            key.SetValue(ItemName, string.Join(' ', new[] { command.FileName }.Concat(command.Arguments).Select(argument => "\"" + argument + "\"")));
        }

        public override void Unregister()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            key?.DeleteValue(ItemName, throwOnMissingValue: false);
        }
    }
}
