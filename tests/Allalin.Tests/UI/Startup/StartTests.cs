/*
 * Each test builds its own container with AppServices.Build over the temporary data folder and
 * file credential store set up in the constructor, migrates the database, and then checks one part
 * of a first start. That covers every registered service resolving, the window opening on the
 * dashboard, a saved connection opening from the picker, and dashboard choices lasting to the next
 * start. Windows and view models are made and disposed inside each test.
 */
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allalin.Tests.UI.Startup;

/// <summary>What a launch does with a new data folder: the container AppServices builds, the
/// database it migrates, and the main window over its view model.</summary>
[Collection(DataCollection.Name)]
public sealed class StartTests : IDisposable
{
    /// <summary>
    /// The previous values are kept so Dispose can put them back after the test.
    /// </summary>
    private readonly string? _previousFolder = Environment.GetEnvironmentVariable(AppDataPaths.ApplicationDataDirectoryVariable);
    private readonly string? _previousStore = Environment.GetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE");
    private readonly string _folder = Directory.CreateTempSubdirectory("allalin-start-").FullName;

    public StartTests()
    {
        Environment.SetEnvironmentVariable(AppDataPaths.ApplicationDataDirectoryVariable, _folder);
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", "file");
    }

    [Fact]
    public async Task The_container_builds_every_service_and_the_database_migrates_on_a_new_data_folder()
    {
        using var services = AppServices.Build();
        AppDatabase.Migrate(services);

        // A fresh ServiceCollection passed through AddAllalinServices yields the list of
        // registered types. Open generic definitions are skipped because GetService cannot resolve
        // an open generic type by itself.
        foreach (var registration in AppServices.AddAllalinServices(new ServiceCollection())
                     .Where(registration => !registration.ServiceType.IsGenericTypeDefinition))
        {
            Assert.NotNull(services.GetService(registration.ServiceType));
        }

        Assert.True(File.Exists(AppDataPaths.GetDatabasePath()));
        // A new data folder has the database file but no workspaces.
        Assert.Empty(await services.GetRequiredService<ConnectionRepository>().ListWorkspacesAsync(TestContext.Current.CancellationToken));
    }

    [AvaloniaFact]
    public async Task The_main_window_opens_on_the_dashboard_and_keeps_its_tabs()
    {
        using var services = AppServices.Build();
        AppDatabase.Migrate(services);
        var shell = services.GetRequiredService<MainViewModel>();
        var window = new MainWindow { DataContext = shell };
        window.Show();

        await shell.InitializeAsync(TestContext.Current.CancellationToken);

        // With no connections stored, the dashboard shows and the sidebar is in its empty state.
        Assert.True(shell.ShowsDashboard);
        Assert.True(shell.Sidebar.ShowsEmptyState);
        Assert.Contains(window.GetVisualDescendants().OfType<DashboardView>(), view => view.IsEffectivelyVisible);

        await shell.NewTerminalCommand.ExecuteAsync(null);
        Assert.True(shell.ShowsTerminal);
        // Exactly one item in the ConnectionTabs list stands for the new terminal.
        Assert.Single(window.FindControl<ListBox>("ConnectionTabs")!.Items);

        // The window's shortcuts close the tab and open it again.
        window.KeyPressQwerty(PhysicalKey.W, RawInputModifiers.Control);
        Assert.True(shell.ShowsDashboard);
        window.KeyPressQwerty(PhysicalKey.T, RawInputModifiers.Control | RawInputModifiers.Shift);
        // The reopen from Ctrl+Shift+T is not awaited by the test, so a short pause comes before
        // the check.
        await Task.Delay(100, TestContext.Current.CancellationToken);
        Assert.True(shell.ShowsTerminal);

        // Closing reports the window's proportions, which are kept with the open tabs.
        window.Close();
        var session = await services.GetRequiredService<ShellSessionStore>().LoadAsync(TestContext.Current.CancellationToken);
        // After Close, the store holds the one terminal tab and the sidebar width of 260.
        Assert.Equal(RememberedTab.Terminal, Assert.Single(session!.Tabs));
        Assert.Equal(260, session.Layout.SidebarWidth);
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task A_saved_connection_opens_from_the_picker_in_a_tab_with_this_computers_folder_beside_it()
    {
        using var services = AppServices.Build();
        AppDatabase.Migrate(services);
        var repository = services.GetRequiredService<ConnectionRepository>();
        var connection = Allalin.Core.Connection.Create(Allalin.Core.ProviderType.Sftp, "vault:sftp", "/srv");
        await repository.AddConnectionAsync(await repository.AddWorkspaceAsync("Work", TestContext.Current.CancellationToken), connection, TestContext.Current.CancellationToken);
        // This local folder is stored on the connection so the secondary pane can be checked
        // against it.
        var localFolder = Directory.CreateDirectory(Path.Combine(_folder, "here")).FullName;
        await repository.UpdateLocalFolderAsync(connection.Id, localFolder, TestContext.Current.CancellationToken);
        var shell = services.GetRequiredService<MainViewModel>();
        var window = new MainWindow { DataContext = shell };
        window.Show();
        await shell.InitializeAsync(TestContext.Current.CancellationToken);

        // The picker is refreshed, and exactly one entry is expected for the one saved connection.
        // Its command takes the connection Id as parameter.
        shell.RefreshConnectionPicker();
        var entry = Assert.Single(shell.ConnectionPickerEntries);
        entry.Command!.Execute(entry.ConnectionId);
        var tab = Assert.IsType<ConnectionTabViewModel>(shell.SelectedTab);
        // The test polls up to 100 times at 50 ms, about 5 seconds, for the secondary pane's file
        // list to get a connection. There is no assert in the loop, so the checks below catch a
        // timeout.
        for (var waited = 0; tab.Secondary.FileList.Connection is null && waited < 100; waited++)
        {
            await Task.Delay(50, TestContext.Current.CancellationToken);
        }
        shell.IsSplitView = true;

        Assert.Equal(connection.Id, tab.ConnectionId);
        Assert.True(tab.Secondary.FileList.Connection?.IsLocal);
        // Joining the local root folder with the current path must give back the folder saved on
        // the connection.
        Assert.Equal(localFolder, Path.Combine(tab.Secondary.FileList.Connection!.LocalRootFolder!, tab.Secondary.FileList.CurrentPath));
        // With split view on, the third column of ContentPanes is star-sized.
        Assert.True(window.FindControl<Grid>("ContentPanes")!.ColumnDefinitions[2].Width.IsStar);
        Assert.Equal(connection.Id, shell.Sidebar.SelectedConnection?.Id);
        window.Close();
        shell.Dispose();
    }

    [AvaloniaFact]
    public async Task The_dashboard_recommends_for_the_active_workspace_and_keeps_its_widgets_for_the_next_start()
    {
        using var services = AppServices.Build();
        AppDatabase.Migrate(services);
        var repository = services.GetRequiredService<ConnectionRepository>();
        var workspace = await repository.AddWorkspaceAsync("Work", TestContext.Current.CancellationToken);
        await repository.AddConnectionAsync(workspace, Allalin.Core.Connection.Create(Allalin.Core.ProviderType.AmazonS3, "vault:s3", "bucket"), TestContext.Current.CancellationToken);
        var shell = services.GetRequiredService<MainViewModel>();
        await shell.InitializeAsync(TestContext.Current.CancellationToken);
        // The test waits up to about 5 seconds for the dashboard to detect the S3 connection, so
        // the Storage recommendation can show up.
        for (var waited = 0; !shell.Dashboard.DetectedStorage.HasConnections && waited < 100; waited++)
        {
            await Task.Delay(50, TestContext.Current.CancellationToken);
        }

        shell.Dashboard.CustomizeCommand.Execute(null);
        // The Activity widget is deselected, then the choice is applied, so the saved widget set
        // lacks it.
        shell.Dashboard.Choices.Single(choice => choice.Id == DashboardWidgetLibrary.Activity.Id).IsSelected = false;
        await shell.Dashboard.ApplyCustomizationCommand.ExecuteAsync(null);
        // A second view model resolved from the container and initialised reads the saved choice,
        // as the next start would.
        var next = services.GetRequiredService<MainViewModel>();
        await next.InitializeAsync(TestContext.Current.CancellationToken);

        Assert.Contains(shell.Dashboard.Recommendations, recommendation => recommendation.Widget == DashboardWidgetLibrary.Storage);
        Assert.DoesNotContain(next.Dashboard.Widgets, widget => widget.Id == DashboardWidgetLibrary.Activity.Id);
        // The widget count is the library's count minus one. A library of N widgets leaves N − 1.
        Assert.Equal(DashboardWidgetLibrary.All.Count - 1, next.Dashboard.Widgets.Count);
        shell.Dispose();
        next.Dispose();
    }

    public void Dispose()
    {
        // Pooled SQLite connections are closed before the folder is deleted, so none still holds
        // the database file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppDataPaths.ApplicationDataDirectoryVariable, _previousFolder);
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", _previousStore);
        Directory.Delete(_folder, recursive: true);
    }
}
