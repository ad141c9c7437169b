/*
 * Opens each dialog headlessly over real view models built from AppServices and checks what the
 * window shows or how it closes. It covers the add-connection wizard's provider list and field
 * page, the workspaces list, the host-key question closing after Trust, and the
 * interrupted-transfers dialog closing on Escape. Each test shows the window, then runs
 * Dispatcher.UIThread.RunJobs so queued layout and binding work is done before controls are found
 * by name or results are read.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Allalin.Tests.UI.Connections;

/// <summary>The code-built and markup dialogs of connections, workspaces and host keys show their view models.</summary>
[Collection(DataCollection.Name)]
public sealed class DialogViewTests : IDisposable
{
    private readonly DataFolder _data = new();
    private readonly ServiceProvider _services;

    public DialogViewTests()
    {
        // The credential-store override is an environment variable, so it reaches the whole
        // process; it is set before AppServices.Build so the store choice made there sees it, and
        // the shared DataCollection keeps tests in that collection from running at the same time.
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, CredentialVaultProbe.EncryptedFileStoreValue);
        _services = AppServices.Build();
    }

    public void Dispose()
    {
        // Services are disposed before the data folder they may still be using.
        _services.Dispose();
        _data.Dispose();
    }

    [AvaloniaFact]
    public void The_wizard_lists_every_kind_and_moves_on_to_the_chosen_kinds_fields()
    {
        var wizard = ActivatorUtilities.CreateInstance<AddConnectionViewModel>(_services);
        var dialog = AddConnectionDialog.For(wizard);
        dialog.Show();
        Dispatcher.UIThread.RunJobs();

        var providers = dialog.FindControl<ListBox>("ProviderList")!;
        // The wizard is expected to offer nine provider kinds, so adding or removing a kind
        // changes this count.
        Assert.Equal(9, providers.ItemCount);
        wizard.SelectedProvider = wizard.Providers.Single(option => option.ProviderType == ProviderType.Sftp);
        // Runs the Next button's bound command directly rather than simulating a click, then lets
        // the dispatcher apply the page change.
        dialog.FindControl<Button>("NextButton")!.Command!.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.True(wizard.IsEnteringDetails);
        // The field page renders one item for each entry of the chosen provider's Fields.
        Assert.Equal(wizard.Fields.Count, dialog.FindControl<ItemsControl>("FieldList")!.ItemCount);
    }

    [AvaloniaFact]
    public async Task The_workspaces_dialog_lists_the_workspaces()
    {
        await _services.GetRequiredService<ConnectionRepository>().AddWorkspaceAsync("Projects");
        var screen = new WorkspacesViewModel(_services.GetRequiredService<IWorkspaceManagement>(),
            _services.GetRequiredService<WorkspacePrompts>(), NullLogger<WorkspacesViewModel>.Instance);
        await screen.LoadAsync();
        var dialog = WorkspacesDialog.For(screen);
        dialog.Show();
        Dispatcher.UIThread.RunJobs();

        var list = dialog.FindControl<ItemsControl>("WorkspaceList")!;
        Assert.Equal("Projects", Assert.IsType<WorkspaceRowViewModel>(Assert.Single(list.Items)).Name);
        // A non-null container shows the row was realized as a control, not only present in Items.
        Assert.NotNull(list.ContainerFromIndex(0));
    }

    [AvaloniaFact]
    public void The_host_key_dialog_closes_with_the_answer_given()
    {
        var check = SshHostKeyCheck.New(SshHostKey.Create("127.0.0.1", 2222, "ssh-ed25519", [0, 0, 0, 11, .. "ssh-ed25519"u8, 0, 0, 0, 32, .. new byte[32]]));
        var question = new HostKeyViewModel(check);
        var dialog = HostKeyDialog.For(question);
        var closed = false;
        dialog.Closed += (_, _) => closed = true;
        dialog.Show();
        Dispatcher.UIThread.RunJobs();

        // Running Trust on the view model alone must close the window, which the Closed handler
        // records.
        question.TrustCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.True(closed);
        Assert.Equal(HostKeyDecision.Trust, question.Decision);
    }

    [AvaloniaFact]
    public void The_interrupted_transfers_dialog_closes_undecided_on_escape()
    {
        var dialog = InterruptedTransfersDialog.For(new InterruptedTransfers([], []));
        var closed = false;
        dialog.Closed += (_, _) => closed = true;
        dialog.Show();
        Dispatcher.UIThread.RunJobs();

        // Headless key input: Escape with no modifiers is expected to close the dialog and leave
        // Decision at Undecided.
        dialog.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();

        Assert.True(closed);
        Assert.Equal(InterruptedTransfersDecision.Undecided, dialog.Decision);
    }
}
