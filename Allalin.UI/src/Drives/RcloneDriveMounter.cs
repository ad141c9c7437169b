using System.Globalization;
using System.Text.Json;
using Allalin.UI.Localization;

namespace Allalin.UI.Drives;

/// <summary>
/// Mounts a connection as a drive by running rclone. There is no rclone library nor any FUSE
/// binding for .NET, so the drive is exactly what a person would get by hand.
///
/// The remote is described through <c>RCLONE_CONFIG_&lt;NAME&gt;_*</c> environment variables. When
/// the connection keeps its configuration in memory, <c>--config ''</c> is passed as well, so a
/// user's real rclone configuration is not even opened. Secrets found in rclone's messages are
/// scrubbed before they are shown.
/// </summary>
public sealed class RcloneDriveMounter : DriveMounter
{
    /// <summary>How long rclone is given to establish the mount before the attempt is abandoned.</summary>
    public static readonly TimeSpan DefaultMountTimeout = TimeSpan.FromSeconds(90);

    /// <summary>How long each unmount command is given.</summary>
    public static readonly TimeSpan DefaultUnmountTimeout = TimeSpan.FromSeconds(20);

    /// <summary>How long a detached Windows rclone process is watched for its drive to appear.</summary>
    public static readonly TimeSpan DefaultWindowsReadyTimeout = TimeSpan.FromSeconds(20);

    /// <summary>How long macOS is given for a newly started NFS mount to show up.</summary>
    public static readonly TimeSpan DefaultMountReadyWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long rclone remembers a folder listing. Windows Explorer re-lists a drive several times
    /// a second, so without this every click is a round trip to the remote.
    /// </summary>
    public static readonly TimeSpan DirectoryCacheTime = TimeSpan.FromSeconds(30);

    /// <summary>How long a look at the mount folder may take before the mount is judged dead.</summary>
    public static readonly TimeSpan DefaultLivenessTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long take-down waits for rclone to finish uploading changed files.
    /// </summary>
    public static readonly TimeSpan DefaultUploadWait = TimeSpan.FromSeconds(60);

    internal const string MacOsNfsMountProgram = "/sbin/mount_nfs";

    private readonly DrivePlatform _platform;
    private readonly ProcessLauncher _launcher;
    private readonly Func<string, bool> _fileExists;
    private readonly Func<string, bool> _directoryExists;
    private readonly Func<string, bool> _isMountPoint;
    private readonly Func<string?> _findRclone;
    private readonly Func<string?> _whyNoRclone;
    private readonly string _logDirectory;
    private readonly string _cacheDirectory;
    private readonly bool _inFlatpak;

    public TimeSpan MountReadyWait { get; init; } = DefaultMountReadyWait;

    public TimeSpan MountReadyPollInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    public TimeSpan MountTimeout { get; init; } = DefaultMountTimeout;

    public TimeSpan UnmountTimeout { get; init; } = DefaultUnmountTimeout;

    public TimeSpan WindowsReadyTimeout { get; init; } = DefaultWindowsReadyTimeout;

    public TimeSpan WindowsPollInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    public TimeSpan LivenessTimeout { get; init; } = DefaultLivenessTimeout;

    public TimeSpan UploadWait { get; init; } = DefaultUploadWait;

    public TimeSpan UploadPollInterval { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <param name="findRclone">
    /// Locates rclone, or returns null. Injectable so the whole mount flow can be exercised with a
    /// stand-in program.
    /// </param>
    /// <param name="whyNoRclone">
    /// Explains why <paramref name="findRclone"/> found nothing. Optional; when it returns null the
    /// general <see cref="NoRcloneText"/> is used.
    /// </param>
    /// <param name="inFlatpak">Whether the app runs inside a Flatpak sandbox; detected when not given.</param>
    public RcloneDriveMounter(
        DrivePlatform platform,
        ProcessLauncher launcher,
        string logDirectory,
        Func<string?>? findRclone = null,
        Func<string, bool>? isMountPoint = null,
        Func<string, bool>? fileExists = null,
        Func<string, bool>? directoryExists = null,
        string? cacheDirectory = null,
        bool? inFlatpak = null,
        Func<string?>? whyNoRclone = null)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);

        _platform = platform;
        _launcher = launcher;
        _logDirectory = logDirectory;
        _cacheDirectory = cacheDirectory
            ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(logDirectory))!, "drive-cache");
        _fileExists = fileExists ?? File.Exists;
        _directoryExists = directoryExists ?? Directory.Exists;
        _findRclone = findRclone ?? (() => FindOnPath(platform, _fileExists));
        _whyNoRclone = whyNoRclone ?? (() => null);
        _isMountPoint = isMountPoint ?? (path => MountTable.Contains(platform, path));
        _inFlatpak = inFlatpak ?? IsInsideFlatpak();
    }

    /// <summary>
    /// Flatpak's documented marker file, or the variable Flatpak sets for the running app.
    /// </summary>
    internal static bool IsInsideFlatpak() =>
        File.Exists("/.flatpak-info") || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FLATPAK_ID"));

    /// <summary>
    /// The folder rclone keeps its file cache in.
    /// </summary>
    public string CacheDirectory => _cacheDirectory;

    /// <summary>
    /// What the user is told when rclone itself cannot be found, either because none is installed
    /// or because the copy that was packaged is missing or damaged.
    /// </summary>
    public static string NoRcloneText =>
        Localized.Of("Mounting a drive needs rclone. The copy that comes with Allalin is missing or damaged, and none is installed on this computer. Reinstall Allalin, or install rclone from rclone.org, then try again.");

    /// <summary>What the user is told when this Linux desktop has no FUSE.</summary>
    public static string NoFuseText =>
        Localized.Of("Mounting a drive needs FUSE, which is not available on this computer. Install the fuse3 package, then try again.");

    /// <summary>What the user is told when macOS has no NFS client to mount with.</summary>
    public static string NoNfsClientText =>
        Localized.Of("Mounting a drive needs the NFS client that comes with macOS, which is missing from this computer.");

    /// <summary>What the user is told when Windows has no WinFsp.</summary>
    public static string NoWinFspText =>
        Localized.Of("Mounting a drive needs WinFsp, which is not installed on this computer. Install it from winfsp.dev, then try again.");

    /// <summary>
    /// What the user is told when the app runs as a Flatpak and so cannot reach rclone or FUSE.
    /// </summary>
    public static string FlatpakText =>
        Localized.Of("Allalin cannot mount a drive when installed as a Flatpak, because the sandbox has no access to rclone or FUSE. Use the AppImage or the .deb package to mount drives.");

    public static string UnsupportedPlatformText =>
        Localized.Of("Allalin cannot mount a drive on this operating system.");

    public static string MountPointInUseText =>
        Localized.Of("The folder this drive would appear in already holds files, so nothing was mounted over it.");

    public static string NeverAppearedText =>
        Localized.Of("rclone started but the drive never appeared.");

    public static string DeadMountText =>
        Localized.Of("A drive left behind by an earlier rclone that stopped could not be cleared, so nothing was mounted over it.");

    public static string TimedOutText =>
        Localized.Of("The drive did not appear in time, so the attempt was abandoned.");

    public override string? WhyUnavailable()
    {
        if (_platform == DrivePlatform.Unknown)
            return UnsupportedPlatformText;

        if (_platform == DrivePlatform.Linux && _inFlatpak)
            return FlatpakText;

        if (_findRclone() is null)
            return _whyNoRclone() ?? NoRcloneText;

        return _platform switch
        {
            DrivePlatform.Linux => _fileExists("/dev/fuse") || _directoryExists("/dev/fuse")
                ? null : NoFuseText,
            DrivePlatform.MacOs => _fileExists(MacOsNfsMountProgram) ? null : NoNfsClientText,
            DrivePlatform.Windows => WinFspInstalled() ? null : NoWinFspText,
            _ => null,
        };
    }

    public override async Task<DriveMountOutcome> MountAsync(DriveMountSpec spec, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);

        if (WhyUnavailable() is { } unavailable)
            return DriveMountOutcome.Failure(unavailable);

        var rclone = _findRclone()!;
        var record = new DriveMountRecord(spec.ConnectionId, spec.MountPoint, null);

        if (_platform != DrivePlatform.Windows)
        {
            if (_isMountPoint(spec.MountPoint))
            {
                // A live mount left from an earlier session is reused as it is, so success carries
                // no process id.
                if (IsAlive(spec.MountPoint))
                    return DriveMountOutcome.Success(null);

                // A mount point whose listing hangs or fails is taken down first; if that fails
                // nothing is mounted over it.
                if (!await UnmountAsync(record, cancellationToken).ConfigureAwait(false))
                    return DriveMountOutcome.Failure(DeadMountText);
            }

            // The folder must exist and be empty before rclone mounts onto it, so files already
            // there are never hidden.
            Directory.CreateDirectory(spec.MountPoint);
            if (Directory.EnumerateFileSystemEntries(spec.MountPoint).Any())
                return DriveMountOutcome.Failure(MountPointInUseText);
        }
        else
        {
            // On Windows only the parent is created; the mount point itself is left for rclone to
            // create.
            Directory.CreateDirectory(Path.GetDirectoryName(spec.MountPoint)!);
            if (_directoryExists(spec.MountPoint) && Directory.EnumerateFileSystemEntries(spec.MountPoint).Any())
                return DriveMountOutcome.Failure(MountPointInUseText);
            // An empty leftover folder is removed so that rclone finds no folder at the mount
            // point.
            if (_directoryExists(spec.MountPoint))
                Directory.Delete(spec.MountPoint);
        }

        Directory.CreateDirectory(_logDirectory);
        var logFile = LogFileFor(spec.ConnectionId);

        var launch = MountCommand(_platform, rclone, spec, logFile, _cacheDirectory);

        try
        {
            // Windows gets the rclone process id back so it can later be killed; Unix returns none
            // because rclone daemonises and is found again through the mount table.
            return _platform == DrivePlatform.Windows
                ? await MountOnWindowsAsync(launch, spec, logFile, cancellationToken).ConfigureAwait(false)
                : await MountOnUnixAsync(launch, spec, record, logFile, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // rclone must not outlive a connection the user has left.
            await UnmountAsync(record, CancellationToken.None).ConfigureAwait(false);

            throw;
        }
    }

    public override async Task<bool> UnmountAsync(DriveMountRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Unmounting while files are still unsent could lose them, so a live mount with uploads
        // that do not finish within UploadWait stays mounted and false is returned.
        if (IsMounted(record)
            && !await UploadsFinishedAsync(record.ConnectionId, cancellationToken).ConfigureAwait(false))
            return false;

        if (_platform == DrivePlatform.Windows)
        {
            // On Windows the drive exists only while rclone runs, so stopping the process is the
            // unmount.
            if (record.ProcessId is { } processId && _launcher.IsRunning(processId))
                _launcher.Kill(processId);

            return Gone(record);
        }

        // Nothing mounted here means there is nothing to run; only the empty folder is tidied
        // away.
        if (!_isMountPoint(record.MountPoint))
        {
            RemoveEmptyFolder(record.MountPoint);
            return Gone(record);
        }

        foreach (var command in UnmountCommands(_platform, record.MountPoint))
        {
            await _launcher.RunAsync(command, UnmountTimeout, cancellationToken).ConfigureAwait(false);

            // Checked after each command so the next one runs only if the folder is still mounted.
            if (!_isMountPoint(record.MountPoint))
            {
                RemoveEmptyFolder(record.MountPoint);
                return Gone(record);
            }
        }

        // Every command ran and the folder is still a mount point.
        return false;
    }

    private bool Gone(DriveMountRecord record)
    {
        if (IsMounted(record))
            return false;

        // The cache is purged only when nothing in it is still waiting to be uploaded, so unsent
        // changes survive for a later mount.
        if (!HasPendingUploads(record.ConnectionId))
            PurgeCache(record.ConnectionId);

        return true;
    }

    internal void PurgeCache(Guid connectionId)
    {
        foreach (var name in new[] { "vfs", "vfsMeta" })
        {
            var folder = Path.Combine(_cacheDirectory, name);
            if (!Directory.Exists(folder))
                continue;

            try
            {
                // ToArray takes the whole listing before deleting, so no folder is removed while
                // it is being enumerated. The trailing wildcard matches every folder whose name
                // starts with this connection's remote name.
                foreach (var remoteFolder in Directory.EnumerateDirectories(folder, RemoteNameFor(connectionId) + "*").ToArray())
                    Directory.Delete(remoteFolder, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A cache that cannot be cleared now is left for a later attempt.
            }
        }
    }

    public override bool IsMounted(DriveMountRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // On Windows the drive counts as mounted only while its rclone process runs and the mount
        // folder is present.
        if (_platform == DrivePlatform.Windows)
            return record.ProcessId is { } processId && _launcher.IsRunning(processId)
                && _directoryExists(record.MountPoint);

        return _isMountPoint(record.MountPoint) && IsAlive(record.MountPoint);
    }

    private bool IsAlive(string mountPoint)
    {
        // Looking into a stalled mount can block indefinitely, so the check runs on another task
        // and is given at most LivenessTimeout; a timeout counts as dead.
        var probe = Task.Run(() => _directoryExists(mountPoint));

        try
        {
            return probe.Wait(LivenessTimeout) && probe.Result;
        }
        catch (AggregateException)
        {
            // The check failed outright.
            return false;
        }
    }

    /// <summary>
    /// The rclone remote a connection's mount is described by. Letters, digits and an underscore
    /// only, so it is always a valid rclone name and never has to be quoted.
    /// </summary>
    public static string RemoteNameFor(Guid connectionId) => $"allalin_{connectionId:N}";

    /// <summary>
    /// The full rclone command for one mount. Internal and static so the exact command line can be
    /// asserted without a running program.
    /// </summary>
    internal static ProcessLaunch MountCommand(
        DrivePlatform platform, string rclone, DriveMountSpec spec, string logFile, string cacheDirectory)
    {
        var remoteName = RemoteNameFor(spec.ConnectionId);
        // With remote name allalin_ followed by 32 hex digits, the prefix is
        // RCLONE_CONFIG_ALLALIN_ followed by the same digits in upper case and an underscore, and
        // a setting such as type becomes the variable name ending in _TYPE.
        var prefix = "RCLONE_CONFIG_" + remoteName.ToUpperInvariant() + "_";

        var environment = new Dictionary<string, string>(StringComparer.Ordinal);

        // Settings that differ only in case map to one variable; the later one wins.
        foreach (var (setting, value) in spec.RcloneRemoteSettings())
            environment[prefix + setting.ToUpperInvariant()] = value;

        var arguments = new List<string>
        {
            platform == DrivePlatform.MacOs ? "nfsmount" : "mount",
            // The path after the colon is part of the remote.
            $"{remoteName}:{spec.RemotePath}",
            spec.MountPoint,
            "--vfs-cache-mode", "writes",
            "--volname", spec.Label,
            "--log-file", logFile,
            "--log-level", "NOTICE",
            "--cache-dir", cacheDirectory,
            "--dir-cache-time", $"{((int)DirectoryCacheTime.TotalSeconds).ToString(CultureInfo.InvariantCulture)}s",
        };

        if (platform == DrivePlatform.MacOs)
            arguments.Add("--no-modtime");

        if (spec.KeepsRcloneConfigInMemory)
        {
            // Switches off user configuration and forbids writing one for this process.
            arguments.Add("--config");
            // An empty argument, not an omitted one, is what gives --config its empty value.
            arguments.Add(string.Empty);
        }

        // Windows must keep the process alive for the drive to exist, so no --daemon there.
        arguments.Add(platform == DrivePlatform.Windows ? "--no-console" : "--daemon");

        return new ProcessLaunch(rclone, arguments, environment);
    }

    /// <summary>
    /// Commands that unmount, in the order they should run, because either may be absent on a given
    /// system. The first one after which the folder is no longer a mount point ends the loop.
    /// </summary>
    internal static IReadOnlyList<ProcessLaunch> UnmountCommands(DrivePlatform platform, string mountPoint)
        => platform switch
        {
            DrivePlatform.MacOs =>
            [
                new ProcessLaunch("umount", [mountPoint], null),
                new ProcessLaunch("diskutil", ["unmount", "force", mountPoint], null),
            ],
            _ =>
            [
                new ProcessLaunch("fusermount3", ["-u", mountPoint], null),
                new ProcessLaunch("fusermount", ["-u", mountPoint], null),
            ],
        };

    internal static string? FindOnPath(DrivePlatform platform, Func<string, bool> fileExists)
        => FindOnPath(platform, fileExists, Environment.GetEnvironmentVariable);

    /// <summary>
    /// Looks for rclone on the PATH, then in the places the common installers put it.
    /// </summary>
    internal static string? FindOnPath(DrivePlatform platform, Func<string, bool> fileExists, Func<string, string?> environment)
    {
        var name = platform == DrivePlatform.Windows ? "rclone.exe" : "rclone";

        // Entries are trimmed of spaces and quotes, because Windows PATH entries may be quoted;
        // empty entries are dropped.
        var directories = (environment("PATH") ?? string.Empty)
            .Split(platform == DrivePlatform.Windows ? ';' : ':', StringSplitOptions.RemoveEmptyEntries)
            .Select(directory => directory.Trim().Trim('"'))
            .Where(directory => directory.Length > 0)
            .ToList();

        if (platform == DrivePlatform.Windows)
        {
            directories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "rclone"));
            directories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links"));
            directories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "scoop", "shims"));
            directories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "chocolatey", "bin"));
        }
        else
        {
            directories.AddRange(["/usr/local/bin", "/opt/homebrew/bin", "/opt/local/bin", "/usr/bin", "/snap/bin"]);
            directories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin"));
        }

        // The Unix path is joined with '/' by hand so the result is the same whichever system
        // builds it. The first candidate that exists wins, so PATH takes precedence over the
        // installer folders.
        return directories
            .Select(directory => platform == DrivePlatform.Windows
                ? Path.Combine(directory, name)
                : directory.TrimEnd('/') + "/" + name)
            .FirstOrDefault(fileExists);
    }

    private async Task<DriveMountOutcome> MountOnUnixAsync(
        ProcessLaunch launch, DriveMountSpec spec, DriveMountRecord record, string logFile, CancellationToken cancellationToken)
    {
        var outcome = await _launcher.RunAsync(launch, MountTimeout, cancellationToken).ConfigureAwait(false);

        // Success needs all three: a zero exit, no timeout, and the mount actually showing up.
        if (outcome.ExitCode == 0 && !outcome.TimedOut
            && await AppearsAsync(spec.MountPoint, cancellationToken).ConfigureAwait(false))
            return DriveMountOutcome.Success(null);

        // Whatever half-made mount is left is cleared before failure is reported, and this is not
        // cancellable.
        await UnmountAsync(record, CancellationToken.None).ConfigureAwait(false);

        if (outcome.TimedOut)
            return DriveMountOutcome.Failure(TimedOutText);

        return DriveMountOutcome.Failure(Scrub(
            LastLine(ReadTail(logFile)) ?? LastLine(outcome.StandardError) ?? NeverAppearedText, spec));
    }

    /// <summary>
    /// Whether the mount has shown up. macOS may take a while after rclone returns, so it is polled there.
    /// </summary>
    private async Task<bool> AppearsAsync(string mountPoint, CancellationToken cancellationToken)
    {
        if (_isMountPoint(mountPoint))
            return true;

        if (_platform != DrivePlatform.MacOs)
            return false;

        var waited = TimeSpan.Zero;
        // With the defaults this is 30 s in 250 ms steps, at most 120 further checks.
        while (waited < MountReadyWait)
        {
            await Task.Delay(MountReadyPollInterval, cancellationToken).ConfigureAwait(false);
            waited += MountReadyPollInterval;

            if (_isMountPoint(mountPoint))
                return true;
        }

        return false;
    }

    private async Task<DriveMountOutcome> MountOnWindowsAsync(
        ProcessLaunch launch, DriveMountSpec spec, string logFile, CancellationToken cancellationToken)
    {
        var processId = _launcher.StartDetached(launch);
        var waited = TimeSpan.Zero;

        try
        {
            while (waited < WindowsReadyTimeout)
            {
                // rclone exiting before the drive appears means it failed; its log explains why.
                if (!_launcher.IsRunning(processId))
                    return DriveMountOutcome.Failure(Scrub(LastLine(ReadTail(logFile)) ?? NeverAppearedText, spec));

                if (_directoryExists(spec.MountPoint))
                    return DriveMountOutcome.Success(processId);

                // With the defaults 20 s in 250 ms steps, about 80 checks.
                await Task.Delay(WindowsPollInterval, cancellationToken).ConfigureAwait(false);
                waited += WindowsPollInterval;
            }
        }
        catch (OperationCanceledException)
        {
            _launcher.Kill(processId);
            throw;
        }

        // The process is stopped on timeout so no half-started drive stays behind.
        _launcher.Kill(processId);
        return DriveMountOutcome.Failure(TimedOutText);
    }

    /// <summary>
    /// Whether rclone's cache still holds a file it has not uploaded for this connection.
    /// </summary>
    internal bool HasPendingUploads(Guid connectionId)
    {
        var metadataFolder = Path.Combine(_cacheDirectory, "vfsMeta");
        if (!Directory.Exists(metadataFolder))
            return false;

        try
        {
            return Directory.EnumerateDirectories(metadataFolder, RemoteNameFor(connectionId) + "*")
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                .Any(IsDirty);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A cache that cannot be read counts as having nothing pending.
            return false;
        }
    }

    private static bool IsDirty(string metadataFile)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(metadataFile));
            // Only a JSON object whose Dirty property is literally true counts as pending.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("Dirty", out var dirty)
                && dirty.ValueKind == JsonValueKind.True;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A file that cannot be read or parsed counts as clean.
            return false;
        }
    }

    private async Task<bool> UploadsFinishedAsync(Guid connectionId, CancellationToken cancellationToken)
    {
        var waited = TimeSpan.Zero;

        while (HasPendingUploads(connectionId))
        {
            // With the defaults 60 s in 500 ms steps, about 120 checks before giving up.
            if (waited >= UploadWait)
                return false;

            await Task.Delay(UploadPollInterval, cancellationToken).ConfigureAwait(false);
            waited += UploadPollInterval;
        }

        return true;
    }

    private string LogFileFor(Guid connectionId) => Path.Combine(_logDirectory, $"rclone-{connectionId:N}.log");

    private static string? ReadTail(string logFile)
    {
        try
        {
            // The whole log is read; LastLine picks its final line.
            return File.Exists(logFile) ? File.ReadAllText(logFile) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// TrimEntries also strips the carriage return of Windows line ends, and blank lines are
    /// skipped, so this is the last line with text, or null.
    /// </summary>
    private static string? LastLine(string? text) =>
        text?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();

    /// <summary>
    /// Removes every secret of the connection from a message before it is shown.
    /// </summary>
    internal static string Scrub(string message, DriveMountSpec spec)
    {
        foreach (var secret in spec.SecretsToScrub())
        {
            // An empty secret is skipped because an empty search string makes string.Replace
            // throw.
            if (secret.Length > 0)
                message = message.Replace(secret, "[redacted]", StringComparison.Ordinal);
        }

        return message;
    }

    private static void RemoveEmptyFolder(string folder)
    {
        try
        {
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An empty folder left behind does no harm.
        }
    }

    private bool WinFspInstalled() =>
        new[]
        {
            Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)",
            Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files",
        }.Any(root => _directoryExists(root.TrimEnd('\\') + "\\WinFsp"));
}
