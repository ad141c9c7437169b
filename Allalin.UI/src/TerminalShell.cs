namespace Allalin.UI;

/// <summary>
/// The shells this computer offers, and the one a new terminal starts.
/// </summary>
public static class TerminalShell
{
    /// <summary>
    /// What a new terminal starts: the shell chosen in the settings, else the user's own shell
    /// (<c>SHELL</c>, or <c>COMSPEC</c> on Windows), in the home folder.
    /// </summary>
    /// <param name="shellPath">The shell chosen in the settings, or null for this computer's own.</param>
    public static TerminalLaunch ForThisPlatform(string? shellPath = null)
    {
        var app = string.IsNullOrWhiteSpace(shellPath) ? DefaultShell() : shellPath.Trim();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new TerminalLaunch(app, [], Directory.Exists(home) ? home : Environment.CurrentDirectory, Path.GetFileNameWithoutExtension(app));
    }

    /// <summary>The shells installed here: those <c>/etc/shells</c> lists on Linux and macOS, the
    /// command prompt and PowerShell on Windows.</summary>
    public static IReadOnlyList<TerminalShellChoice> AvailableOnThisPlatform()
    {
        IEnumerable<string> paths = OperatingSystem.IsWindows()
            ?
            [
                Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            ]
            : File.Exists("/etc/shells")
                ? File.ReadAllLines("/etc/shells").Select(line => line.Trim()).Where(line => line.StartsWith('/'))
                : [];

        return paths.Where(File.Exists)
            .Distinct(StringComparer.Ordinal)
            .Select(path => new TerminalShellChoice(path, [], Path.GetFileNameWithoutExtension(path)))
            .ToList();
    }

    private static string DefaultShell()
    {
        if (OperatingSystem.IsWindows())
        {
            return Environment.GetEnvironmentVariable("COMSPEC") is { Length: > 0 } comspec
                ? comspec
                : Path.Combine(Environment.SystemDirectory, "cmd.exe");
        }

        return Environment.GetEnvironmentVariable("SHELL") is { Length: > 0 } shell && File.Exists(shell)
            ? shell
            : File.Exists("/bin/bash") ? "/bin/bash" : "/bin/sh";
    }
}
