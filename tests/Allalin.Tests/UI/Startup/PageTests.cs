/*
 * Each test builds the program's real service container over a fresh temporary data folder with
 * the file credential store, migrates the database, and shows a MainWindow over the container's
 * MainViewModel. Tests drive the view model's commands and then check both its flags and the
 * window's visual tree. Dispatcher.UIThread.RunJobs runs after commands so queued binding and
 * layout work is done before anything is looked up.
 */
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allalin.Tests.UI.Startup;

/// <summary>The main window's pages and the terminal's snippets panel, as the program's own container joins them.</summary>
[Collection(DataCollection.Name)]
public sealed class PageTests : IDisposable
{
    /// <summary>
    /// The previous values are kept so Dispose can restore them. Environment variables are
    /// process-wide, and the shared xUnit collection keeps other data tests from running alongside
    /// this class.
    /// </summary>
    private readonly string? _previousFolder = Environment.GetEnvironmentVariable(AppDataPaths.ApplicationDataDirectoryVariable);
    private readonly string? _previousStore = Environment.GetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE");
    private readonly string _folder = Directory.CreateTempSubdirectory("allalin-pages-").FullName;
    private readonly ServiceProvider _services;
    private readonly MainViewModel _shell;
    private readonly MainWindow _window;

    public PageTests()
    {
        // These are set ahead of AppServices.Build, so anything that reads them while the
        // container is built sees the temporary folder and the file store.
        Environment.SetEnvironmentVariable(AppDataPaths.ApplicationDataDirectoryVariable, _folder);
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", "file");
        _services = AppServices.Build();
        // Migration runs before MainViewModel is resolved, so the schema exists before any service
        // queries it.
        AppDatabase.Migrate(_services);
        _shell = _services.GetRequiredService<MainViewModel>();
        _window = new MainWindow { DataContext = _shell };
        _window.Show();
    }

    [AvaloniaFact]
    public async Task Each_page_shows_in_place_of_the_dashboard_and_a_tab_leaves_it()
    {
        await _shell.InitializeAsync(TestContext.Current.CancellationToken);

        // Each page view model is paired with the view type that must become visible when that
        // page is shown.
        foreach (var (page, view) in new (ViewModelBase, Type)[]
                 {
                     (_shell.Hosts, typeof(HostsView)), (_shell.Snippets, typeof(SnippetsView)),
                     (_shell.PortForwarding, typeof(PortForwardingView)), (_shell.Logs, typeof(ApplicationLogsView)),
                 })
        {
            _shell.ShowPageCommand.Execute(page);
            Dispatcher.UIThread.RunJobs();

            Assert.False(_shell.ShowsDashboard);
            // The check matches the exact type and IsEffectivelyVisible, so an instance of the
            // view that is hidden does not count.
            Assert.Contains(_window.GetVisualDescendants(), control => control.GetType() == view && control.IsEffectivelyVisible);
        }

        // Logs was the last page shown in the loop, so it alone is on screen until a terminal tab
        // replaces the page.
        Assert.True(_shell.Logs.IsOnScreen);
        Assert.False(_shell.Hosts.IsOnScreen);
        await _shell.NewTerminalCommand.ExecuteAsync(null);
        Assert.False(_shell.ShowsPage);
        Assert.False(_shell.Logs.IsOnScreen);
    }

    [AvaloniaFact]
    public async Task The_terminal_snippets_panel_runs_a_snippet_in_the_terminal_on_screen_and_manages_on_the_snippets_page()
    {
        await _shell.InitializeAsync(TestContext.Current.CancellationToken);
        // The snippet text holds the expression $((6 * 7)), not its result. "shell-42" can only
        // show up once the shell has evaluated it, not from the typed command being echoed back.
        await _services.GetRequiredService<SnippetLibrary>().CreateAsync(
            new SnippetDraft("Answer", "echo shell-$((6 * 7))", "", "", [], null, false), TestContext.Current.CancellationToken);
        await _shell.NewTerminalCommand.ExecuteAsync(null);
        var tab = Assert.IsType<TerminalTabViewModel>(_shell.SelectedTab);
        var panel = _shell.TerminalSnippets;

        panel.ToggleCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(_window.GetVisualDescendants().OfType<TerminalSnippetsPanel>(), view => view.IsEffectivelyVisible);
        // The test waits until the terminal has printed something, so the snippet goes out after
        // the shell has begun writing.
        await Until(() => tab.Output.Length > 0);
        // Assert.Single checks that the panel lists exactly the one created snippet and hands it
        // to RunCommand.
        await panel.RunCommand.ExecuteAsync(Assert.Single(panel.VisibleSnippets));
        await Until(() => tab.Output.Contains("shell-42"));

        panel.ManageCommand.Execute(null);
        Assert.Same(_shell.Snippets, _shell.CurrentPage);
    }

    [AvaloniaFact]
    public async Task An_ssh_terminal_left_open_reopens_at_the_next_start()
    {
        var connection = await SshConnectionAsync();
        // The stored session lists a local and an SSH terminal with index 1 selected. After start,
        // only the SSH tab is expected.
        await _services.GetRequiredService<TerminalSessionStore>().SaveAsync(
            new TerminalSession([RememberedTerminal.Local, RememberedTerminal.Ssh(connection.Id)], 1), TestContext.Current.CancellationToken);

        await _shell.InitializeAsync(TestContext.Current.CancellationToken);

        Assert.Equal(connection.Id, Assert.IsType<TerminalTabViewModel>(Assert.Single(_shell.Tabs)).RemoteConnectionId);
        Assert.True(_shell.ShowsTerminal);
    }

    [AvaloniaFact]
    public async Task An_ssh_terminal_comes_back_beside_local_terminals_when_another_tab_was_on_screen()
    {
        var connection = await SshConnectionAsync();
        // The shell session remembers two terminal tabs with index 0 on screen, while the terminal
        // session lists two local terminals and one SSH terminal. Three tabs are expected, with
        // the first selected.
        await _services.GetRequiredService<ShellSessionStore>().SaveAsync(
            new ShellSession([RememberedTab.Terminal, RememberedTab.Terminal], 0, ShellLayout.None), TestContext.Current.CancellationToken);
        await _services.GetRequiredService<TerminalSessionStore>().SaveAsync(
            new TerminalSession([RememberedTerminal.Local, RememberedTerminal.Local, RememberedTerminal.Ssh(connection.Id)], 0), TestContext.Current.CancellationToken);

        await _shell.InitializeAsync(TestContext.Current.CancellationToken);

        // Local tabs have a null RemoteConnectionId, so the expected order is local, local, then
        // SSH.
        Assert.Equal([null, null, connection.Id], _shell.Tabs.Cast<TerminalTabViewModel>().Select(tab => tab.RemoteConnectionId));
        Assert.Same(_shell.Tabs[0], _shell.SelectedTab);
    }

    [AvaloniaFact]
    public async Task A_tab_moves_left_and_right_from_its_menu()
    {
        await _shell.InitializeAsync(TestContext.Current.CancellationToken);
        await _shell.NewTerminalCommand.ExecuteAsync(null);
        await _shell.NewTerminalCommand.ExecuteAsync(null);
        // References are captured before reordering, so moves are checked by identity rather than
        // by position.
        var (first, second) = (_shell.Tabs[0], _shell.Tabs[1]);

        // The first entry of the second tab's menu moves it left. Selection stays on that tab, the
        // newest one, at its new index 0. The second entry on index 0 then moves it back right.
        MenuItem(1, 0).Command!.Execute(null);
        Assert.Equal([second, first], _shell.Tabs);
        Assert.Same(second, _shell.SelectedTab);
        MenuItem(0, 1).Command!.Execute(null);
        Assert.Equal([first, second], _shell.Tabs);
        Assert.Same(second, _shell.SelectedTab);
        // The third entry of a tab's menu is its close item.
        Assert.Equal(ShellTabViewModel.CloseText, MenuItem(1, 2).Header);
    }

    /// <summary>The <paramref name="item"/>th entry of the menu the <paramref name="tab"/>th tab opens on a right click.</summary>
    private MenuItem MenuItem(int tab, int item)
    {
        // Pending jobs run first so the ListBox has made its item containers.
        Dispatcher.UIThread.RunJobs();
        var container = _window.FindControl<ListBox>("ConnectionTabs")!.ContainerFromIndex(tab)!;
        // The tab's context menu hangs on the first StackPanel inside its container that carries
        // one.
        var owner = container.GetVisualDescendants().OfType<StackPanel>().First(panel => panel.ContextMenu is not null);
        // The menu is opened and the dispatcher run before an entry is read, as a right click
        // would leave it.
        owner.ContextMenu!.Open(owner);
        Dispatcher.UIThread.RunJobs();
        return (MenuItem)owner.ContextMenu.Items[item]!;
    }

    [AvaloniaFact]
    public async Task Closing_the_selected_tab_shows_its_neighbour()
    {
        await _shell.InitializeAsync(TestContext.Current.CancellationToken);
        // Three tabs are opened and the middle one is closed. The selection is expected to move to
        // the tab after it, not the one before.
        for (var count = 0; count < 3; count++)
        {
            await _shell.NewTerminalCommand.ExecuteAsync(null);
        }

        var third = _shell.Tabs[2];
        _shell.SelectedTab = _shell.Tabs[1];
        Dispatcher.UIThread.RunJobs();

        _shell.SelectedTab.CloseCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Same(third, _shell.SelectedTab);
        Assert.True(_shell.ShowsTerminal);
    }

    /// <summary>
    /// The connection is stored under a new "Work" workspace, so saved sessions can refer to it by
    /// Id.
    /// </summary>
    private async Task<Allalin.Core.Connection> SshConnectionAsync()
    {
        var repository = _services.GetRequiredService<ConnectionRepository>();
        var connection = Allalin.Core.Connection.Create(Allalin.Core.ProviderType.Ssh, "vault:ssh", "/");
        await repository.AddConnectionAsync(await repository.AddWorkspaceAsync("Work", TestContext.Current.CancellationToken), connection, TestContext.Current.CancellationToken);
        return connection;
    }

    /// <summary>
    /// The condition is polled at most 400 times with a 25 ms pause, about 10 seconds. Each round
    /// runs dispatcher jobs so UI-thread work keeps moving. The final assert fails the test if the
    /// condition never held.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var wait = 0; wait < 400 && !condition(); wait++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        Assert.True(condition());
    }

    /// <summary>
    /// Teardown order: the window and view model are released before the container.
    /// SqliteConnection.ClearAllPools then closes pooled connections, so the database file is no
    /// longer held open when the folder is deleted.
    /// </summary>
    public void Dispose()
    {
        _window.Close();
        _shell.Dispose();
        _services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppDataPaths.ApplicationDataDirectoryVariable, _previousFolder);
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", _previousStore);
        Directory.Delete(_folder, recursive: true);
    }
}
