using Allalin.Core;
using Allalin.Data;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Allalin.Tests.UI.B;

/// <summary>
/// What is done with saved connections and workspaces, through the view models and the stored services as
/// AppServices joins them, on the Free plan (one workspace, five connections): workspaces created, renamed and
/// deleted; a connection edited, given new credentials and removed; connections exported and imported.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class ManageConnectionsJobsTests : IDisposable
{
    private static CancellationToken Token => TestContext.Current.CancellationToken;

    private readonly DataFolder _data = new();
    private readonly CredentialVault _vault;
    private readonly ConnectionRepository _connections;
    private readonly PlanLimitEnforcer _limits;
    private readonly StoredConnectionCreation _creation;
    private readonly StoredWorkspaceManagement _workspaces;
    private readonly StoredConnectionEditing _editing;

    public ManageConnectionsJobsTests()
    {
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, CredentialVaultProbe.EncryptedFileStoreValue);
        _vault = CredentialVault.Open(AppDataPaths.GetCredentialVaultPath(), AppDataPaths.GetCredentialVaultKeyPath());
        _connections = new ConnectionRepository(_data.Contexts);
        _limits = new PlanLimitEnforcer(_connections, FixedLicense.Free);
        _creation = new StoredConnectionCreation(_connections, _vault.Store, NullLogger<StoredConnectionCreation>.Instance, limits: _limits);
        _workspaces = new StoredWorkspaceManagement(_connections, _vault.Store, NullLogger<StoredWorkspaceManagement>.Instance, limits: _limits);
        _editing = new StoredConnectionEditing(_connections, _vault.Store, NullLogger<StoredConnectionEditing>.Instance);
    }

    public void Dispose()
    {
        _limits.Dispose();
        _vault.Dispose();
        _data.Dispose();
    }

    private static NewConnectionDetails Ftp(string name, string password = "allalin-test-password") => NewConnectionDetails.Create(
        ProviderType.Ftp, "/", new Dictionary<string, string>
        {
            ["Host"] = "127.0.0.1", ["Port"] = "2121", ["Username"] = "allalintest", ["Password"] = password, ["EncryptionMode"] = "Explicit",
        }, name: name);

    private async Task<Guid> AddAsync(string name, string password = "allalin-test-password")
    {
        var result = await _creation.CreateAsync(Ftp(name, password), Token);
        Assert.True(result.Succeeded, result.Message);
        return result.ConnectionId!.Value;
    }

    [Fact]
    public async Task A_workspace_is_created_renamed_and_deleted_and_the_plan_allows_only_one()
    {
        var dialog = new WorkspacesViewModel(_workspaces, new ConfirmingWorkspacePrompts(), NullLogger<WorkspacesViewModel>.Instance);
        await dialog.LoadAsync(Token);

        dialog.NewWorkspaceName = "Clients";
        await dialog.CreateCommand.ExecuteAsync(null);
        dialog.NewWorkspaceName = "Second";
        await dialog.CreateCommand.ExecuteAsync(null);
        Assert.NotNull(dialog.FailureMessage);
        var row = Assert.Single(dialog.Workspaces);

        row.BeginRenameCommand.Execute(null);
        row.DraftName = "Customers";
        await row.CommitRenameCommand.ExecuteAsync(null);
        Assert.Equal("Customers", Assert.Single(await _connections.ListWorkspacesAsync(Token)).Name);

        await AddAsync("On the workspace");
        await dialog.LoadAsync(Token);
        await dialog.Workspaces.Single().DeleteCommand.ExecuteAsync(null);
        Assert.Empty(await _connections.ListWorkspacesAsync(Token));
        Assert.Empty(await _connections.ListConnectionsAsync(Token));
    }

    [Fact]
    public async Task The_plan_refuses_a_sixth_connection()
    {
        for (var count = 1; count <= 5; count++)
        {
            await AddAsync("Server " + count);
        }

        var refused = await _creation.CreateAsync(Ftp("Server 6"), Token);

        Assert.False(refused.Succeeded);
        Assert.Equal(5, (await _connections.ListConnectionsAsync(Token)).Count);
    }

    [Fact]
    public async Task An_edited_connection_keeps_its_new_name_root_and_tags_and_its_secrets()
    {
        var id = await AddAsync("Before");
        var screen = new EditConnectionViewModel(id, _editing, NullLogger<EditConnectionViewModel>.Instance);
        await screen.LoadAsync(Token);

        screen.Name = "After";
        screen.Fields.Single(field => field.IsRootPath).Value = "/pub";
        screen.NewTag = "backup";
        screen.AddTagCommand.Execute(null);
        await screen.SaveCommand.ExecuteAsync(null);

        Assert.True(screen.IsSaved, screen.FailureMessage);
        var saved = (await _connections.FindConnectionAsync(id, Token))!;
        Assert.Equal(("After", "/pub"), (saved.Name, saved.RootPath));
        Assert.Equal(["backup"], saved.Tags);
        Assert.Equal("allalin-test-password", (await _vault.Store.GetAsync(id, Token))!["Password"]);
    }

    [Fact]
    public async Task New_credentials_are_kept_only_once_the_server_accepts_them()
    {
        var id = await AddAsync("Server", password: "not the password");
        var manager = new ConnectionCredentialManager(_connections, _vault.Store, NullLogger<ConnectionCredentialManager>.Instance,
            ProviderConnectionTest.WithConnectivityCheck(NullLogger<ProviderConnectionTest>.Instance, new ReachabilityAssessor(NetworkInterfaceConnectivityProbe.Instance)));
        var loaded = (await manager.LoadAsync(id, Token))!;
        Assert.True(loaded.HasStoredValue("Password"));
        Assert.False(loaded.TryGetValue("Password", out _));

        var wrong = await manager.ChangeAsync(id, CredentialChanges.Create(new Dictionary<string, string> { ["Password"] = "still wrong" }), verify: true, Token);
        var right = await manager.ChangeAsync(id, CredentialChanges.Create(new Dictionary<string, string> { ["Password"] = "allalin-test-password" }), verify: true, Token);

        Assert.Equal(CredentialChangeOutcome.RefusedByTheServer, wrong.Outcome);
        Assert.Equal(CredentialChangeOutcome.Saved, right.Outcome);
        Assert.Equal("allalin-test-password", (await _vault.Store.GetAsync(id, Token))!["Password"]);
    }

    [Fact]
    public async Task A_removed_connection_leaves_neither_its_row_nor_its_secrets()
    {
        var id = await AddAsync("Gone soon");

        var result = await _editing.RemoveAsync(id, Token);

        Assert.True(result.Succeeded, result.Message);
        Assert.Null(await _connections.FindConnectionAsync(id, Token));
        Assert.Null(await _vault.Store.GetAsync(id, Token));
    }

    [Fact]
    public async Task Exported_connections_come_back_on_import_without_secrets_and_within_the_plan()
    {
        var file = Path.Combine(_data.Path, "connections.json");
        for (var count = 1; count <= 3; count++)
        {
            await AddAsync("Server " + count);
        }

        var export = new ConnectionExportSettingsViewModel(new ConnectionExporter(_connections, _vault.Store),
            new FilePrompts(file), NullLogger<ConnectionExportSettingsViewModel>.Instance);
        await export.ExportCommand.ExecuteAsync(null);
        Assert.DoesNotContain("allalin-test-password", await File.ReadAllTextAsync(file, Token));

        // Three more of the same file: one is already here in each, two more fit the plan, the rest are refused by it.
        var text = await File.ReadAllTextAsync(file, Token);
        await File.WriteAllTextAsync(file, text.Replace("Server 1", "Server 4").Replace("Server 2", "Server 5").Replace("Server 3", "Server 6"), Token);
        await AddAsync("Kept");
        var import = new ConnectionImportSettingsViewModel(new ConnectionImporter(_connections, _vault.Store, _creation, _workspaces),
            new FilePrompts(file), NullLogger<ConnectionImportSettingsViewModel>.Instance);
        await import.ImportCommand.ExecuteAsync(null);

        Assert.Equal(1, import.LastResult!.Imported);
        Assert.Equal(2, import.LastResult.Skipped.Count);
        var imported = (await _connections.ListConnectionsAsync(Token)).Single(summary => summary.Name == "Server 4");
        var secrets = (await _vault.Store.GetAsync(imported.Id, Token))!;
        Assert.Equal("127.0.0.1", secrets["Host"]);
        Assert.False(secrets.ContainsKey("Password"));
    }

    [Fact]
    public async Task First_run_onboarding_creates_the_first_workspace_and_is_not_shown_again()
    {
        var onboarding = new FirstRunOnboarding(_workspaces, new UiStateStore(_data.Contexts),
            new WalkingOnboardingPrompts(_workspaces), NullLogger<FirstRunOnboarding>.Instance);

        var first = await onboarding.RunIfRequiredAsync(Token);
        var second = await onboarding.RunIfRequiredAsync(Token);

        Assert.True(first.WasShown);
        Assert.Equal("Home", Assert.Single(await _connections.ListWorkspacesAsync(Token)).Name);
        Assert.False(second.WasShown);
    }

    /// <summary>The onboarding window walked through as a person would: name the workspace, add a connection later.</summary>
    private sealed class WalkingOnboardingPrompts(IWorkspaceManagement workspaces) : OnboardingPrompts
    {
        public override async Task<OnboardingResult> RunOnboardingAsync(CancellationToken cancellationToken = default)
        {
            var window = new OnboardingViewModel(workspaces, new NoAddConnectionPrompts(), NullLogger<OnboardingViewModel>.Instance);
            await window.PrimaryCommand.ExecuteAsync(null);
            window.WorkspaceName = "Home";
            await window.PrimaryCommand.ExecuteAsync(null);
            window.SecondaryCommand.Execute(null);
            await window.PrimaryCommand.ExecuteAsync(null);
            Assert.True(window.IsFinished, window.FailureMessage);
            return window.ToResult();
        }
    }

    private sealed class NoAddConnectionPrompts : AddConnectionPrompts
    {
        public override Task<Guid?> AddConnectionAsync(CancellationToken cancellationToken = default) => Task.FromResult<Guid?>(null);

        public override Task<Guid?> AddConnectionToAsync(Guid workspaceId, CancellationToken cancellationToken = default) => Task.FromResult<Guid?>(null);
    }

    private sealed class ConfirmingWorkspacePrompts : WorkspacePrompts
    {
        public override Task<bool> ManageWorkspacesAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);

        public override Task<bool> ConfirmDeleteAsync(string workspaceName, int connectionCount, CancellationToken cancellationToken = default) =>
            Task.FromResult(true);
    }

    /// <summary>The save and open pickers answered with one file on this computer.</summary>
    private sealed class FilePrompts(string path) : ConnectionExportPrompts
    {
        public override Task<ConnectionExportTarget?> AskWhereToSaveAsync(string suggestedFileName, CancellationToken cancellationToken = default) =>
            Task.FromResult<ConnectionExportTarget?>(new LocalFileExportTarget(path));

        public static implicit operator ConnectionImportPrompts(FilePrompts prompts) => new OpenPrompt(prompts._path);

        private readonly string _path = path;

        private sealed class OpenPrompt(string path) : ConnectionImportPrompts
        {
            public override Task<ConnectionImportSource?> AskWhichFileToImportAsync(CancellationToken cancellationToken = default) =>
                Task.FromResult<ConnectionImportSource?>(new LocalFileImportSource(path));
        }
    }
}
