using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.E;

/// <summary>The snippets page and the run dialog show what the library and the open terminals hold.</summary>
[Collection(DataCollection.Name)]
public sealed class SnippetViewTests : IDisposable
{
    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    [AvaloniaFact]
    public async Task The_snippets_page_shows_the_library_and_the_run_dialog_offers_the_open_terminal()
    {
        var library = new SnippetLibrary(new SnippetRepository(_data.Contexts), NullLogger<SnippetLibrary>.Instance);
        await library.LoadAsync();
        var snippet = await library.CreateAsync(new SnippetDraft("Disk", "df -h", "How full the disks are", "Ops", ["disk"], null, false));
        var runner = new SnippetRunner(library, new SnippetRunTests.Prompts(confirm: true), null, NullLogger.Instance);
        var tab = new TerminalTabViewModel("sh", "sh", (_, _, _) => Task.FromException<Porta.Pty.IPtyConnection>(new TerminalStartException("none")),
            null, 100, AvaloniaUiDispatcher.Instance, _ => { }, _ => { });
        SnippetTarget[] targets = [new SnippetTarget("sh", true, false, _ => Task.FromResult(tab)) { Tab = tab, IsOnScreen = true }];

        var page = new SnippetsView
        {
            DataContext = new SnippetsViewModel(runner, AvaloniaUiDispatcher.Instance, NullLogger.Instance, () => targets, (_, _, _) => { }),
        };
        new Window { Content = page }.Show();
        Dispatcher.UIThread.RunJobs();

        var cards = page.FindControl<ItemsControl>("SnippetList")!;
        Assert.Equal(["Disk"], cards.Items.Cast<SnippetCardViewModel>().Select(card => card.Name));
        Assert.NotNull(cards.ContainerFromIndex(0));

        var dialog = RunSnippetDialog.For(new RunSnippetViewModel(snippet, runner, targets, (_, _, _) => { }, NullLogger.Instance));
        dialog.Show();
        Dispatcher.UIThread.RunJobs();

        var destinations = dialog.FindControl<ItemsControl>("DestinationList")!;
        Assert.Equal("sh", Assert.IsType<SnippetDestination>(Assert.Single(destinations.Items)).Title);
        Assert.True(dialog.FindControl<Button>("RunButton")!.IsEffectivelyEnabled);
    }

    [AvaloniaFact]
    public async Task A_snippet_made_in_the_editor_shows_on_the_page_and_goes_once_its_delete_is_confirmed()
    {
        var library = new SnippetLibrary(new SnippetRepository(_data.Contexts), NullLogger<SnippetLibrary>.Instance);
        await library.LoadAsync();
        var runner = new SnippetRunner(library, new EditingPrompts(), null, NullLogger.Instance);
        using var page = new SnippetsViewModel(runner, AvaloniaUiDispatcher.Instance, NullLogger.Instance, () => [], (_, _, _) => { });

        await page.NewSnippetCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        var card = Assert.Single(page.VisibleSnippets);
        Assert.Equal(("Disk", "df -h", "Ops"), (card.Name, card.Command, card.Category));
        await page.DeleteCommand.ExecuteAsync(card);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(page.VisibleSnippets);
        Assert.Empty(library.Snippets);
    }

    /// <summary>Fills in the editor dialog and saves it, and confirms deletes.</summary>
    private sealed class EditingPrompts : SnippetPrompts
    {
        public override async Task<bool> EditSnippetAsync(SnippetEditorViewModel editor, CancellationToken cancellationToken = default)
        {
            var dialog = SnippetEditorDialog.For(editor);
            var closed = new TaskCompletionSource<bool>();
            dialog.Closed += (_, _) => closed.TrySetResult(true);
            dialog.Show();
            editor.Name = "Disk";
            editor.Command = "df -h";
            editor.Category = "Ops";
            await editor.SaveCommand.ExecuteAsync(null);
            return await closed.Task;
        }

        public override Task<bool> ConfirmSnippetDeleteAsync(string snippetName, CancellationToken cancellationToken = default) => Task.FromResult(true);

        public override Task<bool> RunSnippetAsync(RunSnippetViewModel run, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public override Task<string?> AskForPackageNameAsync(FileActionPromptRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public override Task<bool> ConfirmPackageDeleteAsync(string packageName, int snippetCount, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public override Task<bool> ConfirmRunAsync(SnippetRunConfirmation confirmation, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
