using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.Tests.Providers;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.Terminals;

/// <summary>
/// The program's services as AppServices joins them, on a data folder of the test's own, and the main window's
/// view model over them. A test that must answer a dialog registers its own prompts in place of the program's,
/// which have no window to ask in here.
/// </summary>
internal sealed class Shell : IDisposable
{
    private readonly string? _previousStore = Environment.GetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable);
    private readonly DataFolder _data = new();
    private readonly ServiceProvider _services;
    private MainWindow? _window;

    private Shell(Action<IServiceCollection>? answers)
    {
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, CredentialVaultProbe.EncryptedFileStoreValue);
        var services = AppServices.AddAllalinServices(new ServiceCollection());
        answers?.Invoke(services);
        _services = services.BuildServiceProvider();
        AppDatabase.Migrate(_services);
        Main = Service<MainViewModel>();
    }

    /// <summary>Started as the program starts its window: the sidebar read and the snippet library loaded.</summary>
    public static async Task<Shell> StartAsync(Action<IServiceCollection>? answers = null)
    {
        var shell = new Shell(answers);
        await shell.Main.InitializeAsync(TestContext.Current.CancellationToken);
        return shell;
    }

    public MainViewModel Main { get; }

    public string DataPath => _data.Path;

    public T Service<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>The main window over <see cref="Main"/>, on screen.</summary>
    public MainWindow Window()
    {
        _window ??= new MainWindow { DataContext = Main, Width = 1600, Height = 1000 };
        _window.Show();
        Dispatcher.UIThread.RunJobs();
        return _window;
    }

    /// <summary>A local terminal opened as the window's New terminal does, once its shell has written something.</summary>
    /// <remarks>The shell is /bin/sh: the account's login shell need not write a prompt on a pseudo-terminal.</remarks>
    public async Task<TerminalTabViewModel> NewTerminalAsync()
    {
        var preferences = Service<TerminalPreferences>();
        preferences.Set(preferences.Current with { ShellPath = "/bin/sh" });
        await Main.NewTerminalCommand.ExecuteAsync(null);
        var tab = Assert.IsType<TerminalTabViewModel>(Main.SelectedTab);
        await Until(() => tab.Output.Length > 0);
        return tab;
    }

    /// <summary>
    /// An SSH connection to the test sshd (.ci/services/sshd.sh) made as the Add connection wizard makes it, its host
    /// key already trusted, and shown in the sidebar.
    /// </summary>
    public async Task<ConnectionNodeViewModel> SshConnectionAsync()
    {
        var line = File.ReadAllText("/tmp/allalin-sshd/host_ed25519.pub").Split(' ');
        Service<KnownHostsFile>().Trust(SshHostKey.FromBase64(TestSshServer.Host, TestSshServer.Port, line[0], line[1]));
        var made = await Service<IConnectionCreation>().CreateAsync(
            NewConnectionDetails.Create(ProviderType.Ssh, "/", TestSshServer.Settings(), name: "sshd"));
        Assert.True(made.Succeeded, made.Message);
        await Main.Sidebar.LoadAsync();
        return Main.Sidebar.AllConnections.Single(node => node.Id == made.ConnectionId);
    }

    /// <summary>Runs the interface thread's work until <paramref name="condition"/> holds, for up to twenty seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var wait = 0; wait < 800 && !condition(); wait++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        Assert.True(condition());
    }

    public void Dispose()
    {
        _window?.Close();
        Main.Dispose();
        _services.Dispose();
        _data.Dispose();
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, _previousStore);
    }
}
