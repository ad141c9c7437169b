/*
 * Launches the built program as a child process with dotnet and points its application data
 * directory at a fresh temporary folder. Each test checks the exit code, the combined output and
 * the log files left in that folder. RunAsync starts reading standard output and standard error
 * before it waits for exit, so full pipes cannot stall the child. It also caps the wait at two
 * minutes. The hand-over test takes the instance lock itself through InstanceLaunch.DecideAsync
 * first, so the launched copy finds an owner and passes its command on. Dispose deletes the folder
 * after each test.
 */
using System.Diagnostics;
using Allalin.Core;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Xunit;

namespace Allalin.Tests.UI.Startup;

/// <summary>The program's command-line paths, each run as its own process on a new data folder.</summary>
[Collection(DataCollection.Name)]
public sealed class CommandLineTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("allalin-cli-").FullName;

    /// <summary>Runs Allalin with <paramref name="arguments"/> and returns its exit code and what it wrote.</summary>
    private async Task<(int ExitCode, string Output)> RunAsync(IReadOnlyDictionary<string, string>? environment, params string[] arguments)
    {
        // Uses the host path the test run exposes in DOTNET_HOST_PATH when it is set, and
        // otherwise dotnet found on PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The first argument is the assembly that holds AppServices, the program itself.
        start.ArgumentList.Add(typeof(AppServices).Assembly.Location);
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        // Every run gets this test's own folder, so the database, logs and lock files start empty.
        start.Environment[AppDataPaths.ApplicationDataDirectoryVariable] = _folder;
        start.Environment["ALLALIN_CREDENTIAL_STORE"] = "file";
        // Extra variables are applied last, so they can override the two set above.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            start.Environment[name] = value;
        }

        using var process = Process.Start(start)!;
        // Both streams are read while the process runs; waiting first could block if a pipe buffer
        // filled.
        var output = process.StandardOutput.ReadToEndAsync(TestContext.Current.CancellationToken);
        var errors = process.StandardError.ReadToEndAsync(TestContext.Current.CancellationToken);
        await process.WaitForExitAsync(TestContext.Current.CancellationToken).WaitAsync(TimeSpan.FromMinutes(2), TestContext.Current.CancellationToken);
        // Standard output comes first and standard error follows, in one string used as the
        // failure message.
        return (process.ExitCode, await output + await errors);
    }

    /// <summary>
    /// Joins the text of every file in the logs folder; the file order does not matter to the
    /// Contains checks.
    /// </summary>
    private string Log() => string.Concat(Directory.GetFiles(Path.Combine(_folder, AppDataPaths.LogsFolderName)).Select(File.ReadAllText));

    [Fact]
    public async Task Mount_drives_with_no_copy_open_migrates_the_database_and_puts_the_drives_back_without_a_window()
    {
        var (exitCode, output) = await RunAsync(null, "--mount-drives");

        Assert.True(exitCode == 0, output);
        Assert.True(File.Exists(Path.Combine(_folder, AppDataPaths.DatabaseFileName)));
        // A new folder has no drives, so the summary reads 0 of 0.
        Assert.Contains("Drives: 0 of 0 mounted", Log());
        Assert.Contains("Allalin drive remount finished", Log());
        // What it said reached Application Logs before its services went.
        Assert.DoesNotContain("[WRN]", Log());
    }

    [Theory]
    [InlineData(InstanceCommand.Activate)]
    [InlineData(InstanceCommand.MountDrives, "--mount-drives")]
    public async Task A_launch_while_a_copy_is_open_hands_its_request_over_and_exits(InstanceCommand expected, params string[] arguments)
    {
        // This test process becomes the running copy; the using releases its lock when the test
        // ends.
        using var owner = await InstanceLaunch.DecideAsync(
            mountDrivesOnly: false,
            Path.Combine(_folder, AppDataPaths.InstanceLockFileName),
            Path.Combine(_folder, AppDataPaths.InstanceChannelFileName),
            Path.Combine(_folder, AppDataPaths.DriveRemountLockFileName),
            SingleInstanceGuard.DefaultHandOffTimeout,
            TestContext.Current.CancellationToken);
        // Asynchronous continuations keep the guard's event thread from running the test's
        // awaiting code.
        var received = new TaskCompletionSource<InstanceCommand>(TaskCreationOptions.RunContinuationsAsynchronously);
        owner.Guard!.CommandReceived += (_, request) => received.TrySetResult(request.Command);

        var (exitCode, output) = await RunAsync(null, arguments);

        Assert.True(exitCode == 0, output);
        // A plain launch hands over Activate, and --mount-drives hands over MountDrives.
        Assert.Equal(expected, await received.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken));
        Assert.Contains("handed over", Log());
    }

    [Fact]
    public async Task Check_sign_in_asks_each_built_in_client_at_the_cloud_stand_in_and_passes()
    {
        // Client ids are given only for Google Drive and OneDrive, so Dropbox is reported as not
        // included.
        var clients = new Dictionary<string, string>
        {
            [BuiltInOAuthClients.EnvironmentNameFor(ProviderType.GoogleDrive, "CLIENT_ID")] = "allalin-tests",
            [BuiltInOAuthClients.EnvironmentNameFor(ProviderType.OneDrive, "CLIENT_ID")] = "allalin-tests",
        };

        var (exitCode, output) = await RunAsync(clients, "--check-sign-in");

        // Success is judged by the program's own SignInSelfCheck.Passed code, not simply by zero.
        Assert.True(exitCode == SignInSelfCheck.Passed, output);
        Assert.Contains("Google Drive: built in; accounts.google.com accepted the sign-in request", output);
        Assert.Contains("Dropbox: not included in this build (optional)", output);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);
}
