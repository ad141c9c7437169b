namespace Allalin.UI.Drives;

/// <summary>
/// Adds the mounted drive to Finder's sidebar through LaunchServices' own tool.
/// </summary>
/// <remarks>
/// The sidebar list is an opaque structure in LaunchServices, with no public API
/// to write it; <c>sfltool</c> is what changes it here.
/// </remarks>
public sealed class FinderSidebarShortcuts : DriveShortcuts
{
    internal const string SflTool = "/usr/bin/sfltool";
    internal const string FavoritesList = "com.apple.LSSharedFileList.FavoriteItems";

    private readonly ProcessLauncher _launcher;

    public FinderSidebarShortcuts(ProcessLauncher launcher)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        _launcher = launcher;
    }

    public override async Task ShowAsync(
        DriveMountRecord record,
        string label,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);

        // An existing entry for the same name otherwise duplicates on every
        // mount - there is no update, only add and delete.
        await RunAsync(RemoveCommand(record), cancellationToken).ConfigureAwait(false);

        var outcome = await RunAsync(AddCommand(record, label), cancellationToken).ConfigureAwait(false);
        // A timed-out run counts as a failure even when its exit code reads 0.
        if (outcome.ExitCode != 0 || outcome.TimedOut)
        {
            throw new IOException(
                $"sfltool could not add the drive to Finder's sidebar (exit {outcome.ExitCode}).");
        }
    }

    public override async Task HideAsync(DriveMountRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Removing an entry that is not there is not an error: the sidebar can
        // have been cleared by the person without anything having told Allalin.
        await RunAsync(RemoveCommand(record), cancellationToken).ConfigureAwait(false);
    }

    internal static ProcessLaunch AddCommand(DriveMountRecord record, string label) =>
        new(SflTool, ["add-item", "-n", CleanLabel(label), FavoritesList, FolderUri(record.MountPoint)]);

    internal static ProcessLaunch RemoveCommand(DriveMountRecord record) =>
        new(SflTool, ["remove-item", FavoritesList, FolderUri(record.MountPoint)]);

    /// <summary>
    /// Exactly one trailing slash, so that add and remove always name the folder with the same URI.
    /// </summary>
    private static string FolderUri(string mountPoint) => FileUri(mountPoint).TrimEnd('/') + '/';

    private Task<ProcessOutcome> RunAsync(ProcessLaunch launch, CancellationToken cancellationToken) =>
        _launcher.RunAsync(launch, CommandTimeout, cancellationToken);

    /// <summary>
    /// Generous rather than snappy: a mount that says it failed over so small a
    /// thing is worse than one that takes a second longer.
    /// </summary>
    public static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(15);
}
