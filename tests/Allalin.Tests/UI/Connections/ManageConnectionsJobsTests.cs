using Allalin.Core;
using Allalin.Data;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Allalin.Tests.UI.Connections;

/// <summary>
/// What is done with saved connections and workspaces, through the view models and the stored services AppServices
/// joins, on the Free plan (one workspace, five connections): workspaces created, renamed and deleted; a connection
/// edited, given new credentials and removed; connections exported and imported. The person answers the prompts.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class ManageConnectionsJobsTests : IDisposable
{
    /// <summary>
    /// xUnit's per-test token, so a cancelled or timed-out test stops its awaits.
    /// </summary>
    private static CancellationToken Token => TestContext.Current.CancellationToken;

    private readonly DataFolder _data = new();
    private readonly string _file;
    private readonly ServiceProvider _services;

    public ManageConnectionsJobsTests()
    {
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, CredentialVaultProbe.EncryptedFileStoreValue);
        _file = Path.Combine(_data.Path, "connections.json");
        // Registered after AddAllalinServices, these singletons are the ones GetRequiredService
        // returns, because the container resolves the last registration of a service type.
        _services = new ServiceCollection().AddAllalinServices()
            .AddSingleton<WorkspacePrompts, ConfirmingWorkspacePrompts>()
            .AddSingleton<OnboardingPrompts, WalkingOnboardingPrompts>()
            .AddSingleton<ConnectionExportPrompts>(new FilePrompts(_file))
            .AddSingleton<ConnectionImportPrompts>(new FilePrompts(_file))
            .BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        _data.Dispose();
    }

    private T Service<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Builds the details of one FTP connection in which only the name and password vary; the
    /// default password is the one the later asserts expect back from the credential store.
    /// </summary>
    private static NewConnectionDetails Ftp(string name, string password = "allalin-test-password") => NewConnectionDetails.Create(
        ProviderType.Ftp, "/", new Dictionary<string, string>
        {
            ["Host"] = "127.0.0.1", ["Port"] = "2121", ["Username"] = "allalintest", ["Password"] = password, ["EncryptionMode"] = "Explicit",
        }, name: name);

    /// <summary>
    /// Creates a connection through the same service the wizard uses and fails the test with the
    /// service's message if it was refused, so callers can rely on the returned id.
    /// </summary>
    private async Task<Guid> AddAsync(string name, string password = "allalin-test-password")
    {
        var result = await Service<IConnectionCreation>().CreateAsync(Ftp(name, password), Token);
        Assert.True(result.Succeeded, result.Message);
        return result.ConnectionId!.Value;
    }

    [Fact]
    public async Task A_workspace_is_created_renamed_and_deleted_and_the_plan_allows_only_one()
    {
        var dialog = new WorkspacesViewModel(Service<IWorkspaceManagement>(), Service<WorkspacePrompts>(), NullLogger<WorkspacesViewModel>.Instance);
        await dialog.LoadAsync(Token);

        dialog.NewWorkspaceName = "Clients";
        await dialog.CreateCommand.ExecuteAsync(null);
        dialog.NewWorkspaceName = "Second";
        // The second create is refused because the plan allows one workspace: FailureMessage is
        // set and the list still holds only the first row.
        await dialog.CreateCommand.ExecuteAsync(null);
        Assert.NotNull(dialog.FailureMessage);
        var row = Assert.Single(dialog.Workspaces);

        // Renaming takes three steps on the row: begin, set the draft, commit. The repository then
        // holds the new name.
        row.BeginRenameCommand.Execute(null);
        row.DraftName = "Customers";
        await row.CommitRenameCommand.ExecuteAsync(null);
        Assert.Equal("Customers", Assert.Single(await Service<ConnectionRepository>().ListWorkspacesAsync(Token)).Name);

        await AddAsync("On the workspace");
        // Reloads so the row is built again now that a connection sits in the workspace; the
        // delete, confirmed by ConfirmingWorkspacePrompts, must also remove that connection.
        await dialog.LoadAsync(Token);
        await dialog.Workspaces.Single().DeleteCommand.ExecuteAsync(null);
        Assert.Empty(await Service<ConnectionRepository>().ListWorkspacesAsync(Token));
        Assert.Empty(await Service<ConnectionRepository>().ListConnectionsAsync(Token));
    }

    [Fact]
    public async Task The_plan_refuses_a_sixth_connection()
    {
        // Five connections fill the plan, so the sixth is refused and the stored count stays at
        // five.
        for (var count = 1; count <= 5; count++)
        {
            await AddAsync("Server " + count);
        }

        var refused = await Service<IConnectionCreation>().CreateAsync(Ftp("Server 6"), Token);

        Assert.False(refused.Succeeded);
        Assert.Equal(5, (await Service<ConnectionRepository>().ListConnectionsAsync(Token)).Count);
    }

    [Fact]
    public async Task An_edited_connection_keeps_its_new_name_root_and_tags_and_its_secrets()
    {
        var id = await AddAsync("Before");
        // The edit screen is built for an existing id and must be loaded before its fields are
        // changed.
        var screen = Service<ConnectionEditPrompts>().EditScreenFor(id);
        await screen.LoadAsync(Token);

        screen.Name = "After";
        // The root path is one of the provider fields and is picked by IsRootPath rather than by
        // name.
        screen.Fields.Single(field => field.IsRootPath).Value = "/pub";
        screen.NewTag = "backup";
        screen.AddTagCommand.Execute(null);
        await screen.SaveCommand.ExecuteAsync(null);

        Assert.True(screen.IsSaved, screen.FailureMessage);
        var saved = (await Service<ConnectionRepository>().FindConnectionAsync(id, Token))!;
        Assert.Equal(("After", "/pub"), (saved.Name, saved.RootPath));
        Assert.Equal(["backup"], saved.Tags);
        // The password was never touched on the edit screen, yet it is still in the credential
        // store after saving.
        Assert.Equal("allalin-test-password", (await Service<ICredentialStore>().GetAsync(id, Token))!["Password"]);
    }

    [Fact]
    public async Task New_credentials_are_kept_only_once_the_server_accepts_them()
    {
        // The connection is created with a password the server refuses, and creation still
        // succeeds, so only ChangeAsync with verify decides what is kept.
        var id = await AddAsync("Server", password: "not the password");
        var manager = Service<ConnectionCredentialManager>();
        var loaded = (await manager.LoadAsync(id, Token))!;
        // The stored password is reported as present but is not handed back by TryGetValue.
        Assert.True(loaded.HasStoredValue("Password"));
        Assert.False(loaded.TryGetValue("Password", out _));

        // With verify: true each change is tried against the server first; the refused one is not
        // saved, and the store ends with the password the server accepted.
        var wrong = await manager.ChangeAsync(id, CredentialChanges.Create(new Dictionary<string, string> { ["Password"] = "still wrong" }), verify: true, Token);
        var right = await manager.ChangeAsync(id, CredentialChanges.Create(new Dictionary<string, string> { ["Password"] = "allalin-test-password" }), verify: true, Token);

        Assert.Equal(CredentialChangeOutcome.RefusedByTheServer, wrong.Outcome);
        Assert.Equal(CredentialChangeOutcome.Saved, right.Outcome);
        Assert.Equal("allalin-test-password", (await Service<ICredentialStore>().GetAsync(id, Token))!["Password"]);
    }

    [Fact]
    public async Task A_removed_connection_leaves_neither_its_row_nor_its_secrets()
    {
        var id = await AddAsync("Gone soon");

        var result = await Service<IConnectionEditing>().RemoveAsync(id, Token);

        // Removal must clear both the repository row and the credential-store entry for the id.
        Assert.True(result.Succeeded, result.Message);
        Assert.Null(await Service<ConnectionRepository>().FindConnectionAsync(id, Token));
        Assert.Null(await Service<ICredentialStore>().GetAsync(id, Token));
    }

    [AvaloniaFact]
    public async Task Exported_connections_come_back_on_import_without_secrets_and_within_the_plan()
    {
        for (var count = 1; count <= 3; count++)
        {
            await AddAsync("Server " + count);
        }

        // The settings view model needs a Window as its owner, hence AvaloniaFact; it is disposed
        // when the test ends.
        using var settings = Assert.IsType<DialogSettingsPrompts>(Service<SettingsPrompts>()).CreateSettings(new Window());
        await settings.Export!.ExportCommand.ExecuteAsync(null);
        // The export file must not carry any password.
        Assert.DoesNotContain("allalin-test-password", await File.ReadAllTextAsync(_file, Token));

        // Three more of the same file: one is already here in each, two more fit the plan, the rest are refused by it.
        var text = await File.ReadAllTextAsync(_file, Token);
        // After the renames the file names Server 4, 5 and 6. With Server 1 to 3 plus Kept there
        // are four connections, so the five-connection plan leaves room for one: Server 4 is
        // imported and the other two are skipped.
        await File.WriteAllTextAsync(_file, text.Replace("Server 1", "Server 4").Replace("Server 2", "Server 5").Replace("Server 3", "Server 6"), Token);
        await AddAsync("Kept");
        var import = settings.Import!;
        await import.ImportCommand.ExecuteAsync(null);

        Assert.Equal(1, import.LastResult!.Imported);
        Assert.Equal(2, import.LastResult.Skipped.Count);
        var imported = (await Service<ConnectionRepository>().ListConnectionsAsync(Token)).Single(summary => summary.Name == "Server 4");
        var secrets = (await Service<ICredentialStore>().GetAsync(imported.Id, Token))!;
        Assert.Equal("127.0.0.1", secrets["Host"]);
        // The imported connection gets its host back from the file but no password, since none was
        // exported.
        Assert.False(secrets.ContainsKey("Password"));
    }

    [AvaloniaFact]
    public async Task First_run_onboarding_creates_the_first_workspace_and_connection_the_sidebar_shows_at_once_and_is_not_shown_again()
    {
        var main = Service<MainViewModel>();
        var walk = (WalkingOnboardingPrompts)Service<OnboardingPrompts>();
        // The walker reads the sidebar of this same MainViewModel, so it must be handed over
        // before InitializeAsync starts onboarding.
        walk.Sidebar = main.Sidebar;

        await main.InitializeAsync(Token);

        Assert.Equal("Home: First files", walk.ShownBeforeFinishing);
        Assert.Equal("Home", Assert.Single(await Service<ConnectionRepository>().ListWorkspacesAsync(Token)).Name);
        // A second run finds onboarding already done and does not show it.
        Assert.False((await Service<FirstRunOnboarding>().RunIfRequiredAsync(Token)).WasShown);
    }

    /// <summary>
    /// The onboarding window walked through as a person would: name the workspace, add a connection in the wizard, and
    /// note what the sidebar behind it shows on the done page ("Your connection is in the sidebar").
    /// </summary>
    private sealed class WalkingOnboardingPrompts(IWorkspaceManagement workspaces, IConnectionCreation creation, SettingsPrompts changes) : OnboardingPrompts
    {
        public SidebarViewModel? Sidebar { get; set; }

        public string? ShownBeforeFinishing { get; private set; }

        public override async Task<OnboardingResult> RunOnboardingAsync(CancellationToken cancellationToken = default)
        {
            // The window's wizard is replaced by AnsweringWizard, so the add-connection step
            // creates the FTP connection without any dialog.
            var window = new OnboardingViewModel(workspaces, new AnsweringWizard(creation), NullLogger<OnboardingViewModel>.Instance, changes);
            // Each PrimaryCommand run moves the window on one step. The workspace name is set
            // before the second run, and the fourth run finishes.
            await window.PrimaryCommand.ExecuteAsync(null);
            window.WorkspaceName = "Home";
            await window.PrimaryCommand.ExecuteAsync(null);
            await window.PrimaryCommand.ExecuteAsync(null);
            // Waits for the sidebar to pick up the new connection: up to 200 tries of 25 ms, about
            // five seconds, stopping as soon as any connection appears. With no Sidebar set the
            // condition is false and there is no wait.
            for (var wait = 0; wait < 200 && Sidebar?.AllConnections.Count == 0; wait++)
            {
                await Task.Delay(25, cancellationToken);
            }

            // Formats each sidebar workspace as its name, a colon and its connection names, so one
            // workspace holding one connection reads "Home: First files". With no Sidebar the
            // result is an empty string.
            ShownBeforeFinishing = string.Join(", ", Sidebar?.Workspaces.Select(workspace =>
                workspace.Name + ": " + string.Join(", ", workspace.Connections.Select(connection => connection.DisplayName))) ?? []);
            await window.PrimaryCommand.ExecuteAsync(null);
            // Finishing must succeed, and the window's failure message is reported if it does not.
            Assert.True(window.IsFinished, window.FailureMessage);
            return window.ToResult();
        }
    }

    /// <summary>The Add connection wizard, filled in with an FTP server and saved.</summary>
    private sealed class AnsweringWizard(IConnectionCreation creation) : AddConnectionPrompts
    {
        /// <summary>
        /// Returns the new id, or null when creation was refused.
        /// </summary>
        public override async Task<Guid?> AddConnectionAsync(CancellationToken cancellationToken = default) =>
            (await creation.CreateAsync(Ftp("First files"), cancellationToken)).ConnectionId;
    }

    private sealed class ConfirmingWorkspacePrompts : WorkspacePrompts
    {
        /// <summary>
        /// Nothing is shown or managed here, and delete confirmations are always answered yes.
        /// </summary>
        public override Task<bool> ManageWorkspacesAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);

        public override Task<bool> ConfirmDeleteAsync(string workspaceName, int connectionCount, CancellationToken cancellationToken = default) =>
            Task.FromResult(true);
    }

    /// <summary>The save and open pickers answered with one file on this computer.</summary>
    private sealed class FilePrompts(string path) : ConnectionExportPrompts
    {
        /// <summary>
        /// The suggested file name is ignored, and every export goes to the one path given.
        /// </summary>
        public override Task<ConnectionExportTarget?> AskWhereToSaveAsync(string suggestedFileName, CancellationToken cancellationToken = default) =>
            Task.FromResult<ConnectionExportTarget?>(new LocalFileExportTarget(path));

        /// <summary>
        /// Lets one FilePrompts stand in for the import prompts too, with the open picker answering
        /// the same path.
        /// </summary>
        public static implicit operator ConnectionImportPrompts(FilePrompts prompts) => new OpenPrompt(prompts._path);

        private readonly string _path = path;

        private sealed class OpenPrompt(string path) : ConnectionImportPrompts
        {
            public override Task<ConnectionImportSource?> AskWhichFileToImportAsync(CancellationToken cancellationToken = default) =>
                Task.FromResult<ConnectionImportSource?>(new LocalFileImportSource(path));
        }
    }
}
