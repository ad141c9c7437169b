using Microsoft.Extensions.Logging;

namespace Allalin.UI.Drives;

/// <summary>
/// Finds the rclone drives are mounted with: the copy packaged beside Allalin, or else one installed on
/// this computer.
/// </summary>
/// <remarks>
/// The lookup and the explanation of a failed lookup come from one place, so the reason given for a
/// missing rclone always matches the places that were searched.
/// </remarks>
public sealed class BundledRclone
{
    private readonly string _bundledPath;
    private readonly Func<string?> _findInstalled;
    private readonly ILogger<BundledRclone> _logger;
    private RcloneSource _lastSource = RcloneSource.None;

    /// <param name="bundledPath">Where the packaged copy would be.</param>
    /// <param name="findInstalled">Finds an rclone installed on this computer, or returns null.</param>
    public BundledRclone(string bundledPath, Func<string?> findInstalled, ILogger<BundledRclone> logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bundledPath);
        ArgumentNullException.ThrowIfNull(findInstalled);
        ArgumentNullException.ThrowIfNull(logger);
        _bundledPath = bundledPath;
        _findInstalled = findInstalled;
        _logger = logger;
    }

    /// <summary>The packaged copy in this install's own folder, then the installed one.</summary>
    public static BundledRclone ForThisInstall(ILogger<BundledRclone> logger)
    {
        var platform = DrivePlatforms.Current;
        var name = platform == DrivePlatform.Windows ? "rclone.exe" : "rclone";
        return new BundledRclone(
            Path.Combine(AppContext.BaseDirectory, name),
            () => RcloneDriveMounter.FindOnPath(platform, File.Exists),
            logger);
    }

    /// <summary>The rclone to run, or <see langword="null"/> when none can be used.</summary>
    public string? LocatePath()
    {
        var (path, source) = IsUsable(_bundledPath)
            ? (_bundledPath, RcloneSource.Bundled)
            : _findInstalled() is { } installed ? (installed, RcloneSource.Installed) : (null, RcloneSource.None);

        if (source != _lastSource)
        {
            _lastSource = source;
            _logger.LogInformation("rclone for drives: {Source} {Path}", source, path ?? "(none)");
        }

        return path;
    }

    /// <summary>
    /// Why the packaged copy cannot be used when it is there but damaged, or <see langword="null"/> for the
    /// general explanation.
    /// </summary>
    public string? WhyNoneCanBeUsed() =>
        File.Exists(_bundledPath) && !IsUsable(_bundledPath) && _findInstalled() is null
            ? Localization.Localized.Format("The rclone that comes with Allalin at {0} cannot be run. Reinstall Allalin, or install rclone from rclone.org, then try again.", _bundledPath)
            : null;

    /// <summary>A non-empty file that, off Windows, may be executed.</summary>
    private static bool IsUsable(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length == 0)
        {
            return false;
        }

        return OperatingSystem.IsWindows()
            || (file.UnixFileMode & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
    }
}
