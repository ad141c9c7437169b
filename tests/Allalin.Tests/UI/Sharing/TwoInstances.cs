using System.Diagnostics;
using Xunit;

namespace Allalin.Tests.UI.Sharing;

/// <summary>
/// The tests between two Allalin instances each take port 47827 in the network namespaces
/// .ci/services/netns.sh makes, so none of them runs beside another, in this run or another one.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class TwoInstancesCollection : ICollectionFixture<NamespacesInUse>
{
    public const string Name = "Two instances";
}

/// <summary>Holds the namespaces for one test run at a time, through an exclusive lock on a file beside them.</summary>
public sealed class NamespacesInUse : IDisposable
{
    private readonly FileStream _lock;

    public NamespacesInUse()
    {
        var waited = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                _lock = new FileStream(Path.Combine(Path.GetTempPath(), "allalin-netns.lock"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                return;
            }
            catch (IOException) when (waited.Elapsed < TimeSpan.FromMinutes(10))
            {
                Thread.Sleep(500);
            }
        }
    }

    public void Dispose() => _lock.Dispose();
}

/// <summary>
/// One Allalin (tests/Allalin.PeerHost: the program's own pairing, discovery and sharing) running
/// in a network namespace of its own with its own data folder, answering one line per command.
/// </summary>
public sealed class Instance : IAsyncDisposable
{
    private readonly Process _process;

    private Instance(Process process, string name, string dataFolder)
    {
        _process = process;
        Name = name;
        DataFolder = dataFolder;
    }

    public string Name { get; }

    public string DataFolder { get; }

    /// <summary>The id this instance's device identity has.</summary>
    public string DeviceId { get; private set; } = "";

    /// <summary>Starts the program in <paramref name="space"/> (allalin-a or allalin-b) over <paramref name="dataFolder"/>.</summary>
    public static async Task<Instance> StartAsync(string space, string name, string dataFolder)
    {
        var start = new ProcessStartInfo("ip")
        {
            // The program names its device after the computer, so each gets a host name of its own.
            ArgumentList = { "netns", "exec", space, "unshare", "--uts", "sh", "-c", "hostname \"$0\" && exec dotnet \"$1\"", name,
                Path.Combine(AppContext.BaseDirectory, "Allalin.PeerHost.dll") },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["ALLALIN_APP_DATA_DIR"] = dataFolder;
        start.Environment["ALLALIN_CREDENTIAL_STORE"] = "file";
        var instance = new Instance(Process.Start(start)!, name, dataFolder);
        instance.DeviceId = (await instance.AskAsync("start")).Split(' ')[0];
        return instance;
    }

    /// <summary>Runs one command and returns its answer; a command that fails fails the test.</summary>
    public async Task<string> AskAsync(string command)
    {
        await _process.StandardInput.WriteLineAsync(command);
        await _process.StandardInput.FlushAsync();
        var answer = await _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60))
            ?? throw new InvalidOperationException($"{Name} ended: {await _process.StandardError.ReadToEndAsync()}");
        Assert.True(answer.StartsWith("ok", StringComparison.Ordinal), $"{Name}: {command} -> {answer}");
        return answer.Length > 3 ? answer[3..] : "";
    }

    /// <summary>Runs one command that is expected to fail, and returns why.</summary>
    public async Task<string> RefusedAsync(string command)
    {
        await _process.StandardInput.WriteLineAsync(command);
        await _process.StandardInput.FlushAsync();
        var answer = await _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.StartsWith("error", answer);
        return answer!;
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            await _process.StandardInput.WriteLineAsync("quit");
            await _process.StandardInput.FlushAsync();
            if (!_process.WaitForExit(TimeSpan.FromSeconds(15)))
                _process.Kill(entireProcessTree: true);
        }

        _process.Dispose();
    }
}
