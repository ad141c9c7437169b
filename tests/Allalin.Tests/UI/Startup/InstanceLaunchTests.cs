/*
 * Each test makes instance launches against a lock file, a channel file and a remount-lock file
 * inside its own temporary folder, so no test sees another's instances. A plain launch that finds
 * no owner becomes the owner, and its Guard raises CommandReceived when a later launch hands its
 * request over. Class disposal deletes the folder after each test's launches have been disposed.
 */
using Allalin.UI;
using Xunit;

namespace Allalin.Tests.UI.Startup;

/// <summary>A second launch hands over to the first, and a login item's <c>--mount-drives</c> launch
/// either asks the running copy or puts the drives back itself.</summary>
public sealed class InstanceLaunchTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets fresh lock and channel
    /// paths.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("allalin-launch-").FullName;

    private string LockPath => Path.Combine(_folder, "instance.lock");
    private string ChannelPath => Path.Combine(_folder, "instance.sock");
    private string RemountLockPath => Path.Combine(_folder, "drives.lock");

    private Task<InstanceLaunch> LaunchAsync(bool mountDrivesOnly) => InstanceLaunch.DecideAsync(
        mountDrivesOnly, LockPath, ChannelPath, RemountLockPath, TimeSpan.FromSeconds(2), TestContext.Current.CancellationToken);

    [Theory]
    [InlineData(false, InstanceCommand.Activate)]
    [InlineData(true, InstanceCommand.MountDrives)]
    public async Task A_second_launch_hands_its_request_to_the_owner(bool mountDrivesOnly, InstanceCommand expected)
    {
        using var owner = await LaunchAsync(mountDrivesOnly: false);
        // RunContinuationsAsynchronously keeps the event handler from running the test's
        // continuation inline. TrySetResult tolerates a second command arriving.
        var received = new TaskCompletionSource<InstanceCommand>(TaskCreationOptions.RunContinuationsAsynchronously);
        owner.Guard!.CommandReceived += (_, request) => received.TrySetResult(request.Command);

        // This launch has to come after the handler is attached, or the handed-over command could
        // be raised before anyone listens.
        using var second = await LaunchAsync(mountDrivesOnly);

        Assert.Equal(InstanceRole.Owner, owner.Role);
        Assert.True(owner.OwnsTransfersAndSync);
        Assert.Equal(InstanceRole.HandedOff, second.Role);
        Assert.Equal(expected, await received.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task Mounting_drives_with_no_owner_holds_the_remount_lock_and_leaves_the_profile_free()
    {
        // The order matters. The first mount-only launch finds no owner and holds the remount
        // lock. The second finds that lock taken. The plain launch still becomes Owner because the
        // remount never took the profile lock.
        using var remount = await LaunchAsync(mountDrivesOnly: true);
        using var another = await LaunchAsync(mountDrivesOnly: true);
        using var window = await LaunchAsync(mountDrivesOnly: false);

        Assert.Equal(InstanceRole.HeadlessRemount, remount.Role);
        Assert.False(remount.OwnsTransfersAndSync);
        Assert.Equal(InstanceRole.RemountAlreadyRunning, another.Role);
        Assert.Equal(InstanceRole.Owner, window.Role);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}
