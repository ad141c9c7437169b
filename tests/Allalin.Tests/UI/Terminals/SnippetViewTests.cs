/*
 * Drives the snippets page and its dialogs through the real views inside a headless window. The
 * first test checks that the page shows a library snippet as a card, and that the run dialog
 * offers the single open terminal as a destination. The other tests swap the program's
 * SnippetPrompts for EditingPrompts. That class fills in and saves the real editor dialog, names
 * any package "Tools" and confirms every delete. This lets a snippet be created and deleted
 * through page commands, and a package be renamed and deleted through its row's context menu.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.Terminals;

/// <summary>The snippets page and the run dialog show what the library and the open terminals hold.</summary>
[Collection(DataCollection.Name)]
public sealed class SnippetViewTests
{
    [AvaloniaFact]
    public async Task The_snippets_page_shows_the_library_and_the_run_dialog_offers_the_open_terminal()
    {
        using var shell = await Shell.StartAsync();
        await shell.Service<SnippetLibrary>().CreateAsync(new SnippetDraft("Disk", "df -h", "How full the disks are", "Ops", ["disk"], null, false));
        var tab = await shell.NewTerminalAsync();
        var page = ShowPage(shell);

        var cards = page.FindControl<ItemsControl>("SnippetList")!;
        var card = Assert.Single(cards.Items.Cast<SnippetCardViewModel>());
        Assert.Equal("Disk", card.Name);
        // A realized container shows the card is actually laid out on the page, not only held in
        // the items.
        Assert.NotNull(cards.ContainerFromIndex(0));

        // RunDialogFor returns null for some cards. Here it must return a dialog, because the card
        // exists and a terminal is open.
        var dialog = RunSnippetDialog.For(shell.Main.Snippets.RunDialogFor(card)!);
        dialog.Show();
        Dispatcher.UIThread.RunJobs();

        var destinations = dialog.FindControl<ItemsControl>("DestinationList")!;
        // The one open terminal is the only destination, so its title must match the tab's title.
        Assert.Equal(tab.Title, Assert.IsType<SnippetDestination>(Assert.Single(destinations.Items)).Title);
        // IsEffectivelyEnabled also takes the button's ancestors into account, so this checks the
        // button can really be clicked with a destination on offer.
        Assert.True(dialog.FindControl<Button>("RunButton")!.IsEffectivelyEnabled);
        dialog.Close();
    }

    [AvaloniaFact]
    public async Task A_snippet_made_in_the_editor_shows_on_the_page_and_goes_once_its_delete_is_confirmed()
    {
        using var shell = await Shell.StartAsync(services => services.AddSingleton<SnippetPrompts>(new EditingPrompts()));
        var page = shell.Main.Snippets;

        // The command opens the editor through EditingPrompts.EditSnippetAsync, which only returns
        // once the saved dialog has closed.
        await page.NewSnippetCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        var card = Assert.Single(page.VisibleSnippets);
        // These three values are the ones EditingPrompts typed into the editor.
        Assert.Equal(("Disk", "df -h", "Ops"), (card.Name, card.Command, card.Category));
        // ConfirmSnippetDeleteAsync answers yes, so the delete goes through without a window.
        await page.DeleteCommand.ExecuteAsync(card);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(page.VisibleSnippets);
        // Both the page's visible list and the library itself must be empty, so the delete reached
        // storage and not only the view.
        Assert.Empty(shell.Service<SnippetLibrary>().Snippets);
    }

    [AvaloniaFact]
    public async Task A_package_is_renamed_and_deleted_from_its_menu()
    {
        using var shell = await Shell.StartAsync(services => services.AddSingleton<SnippetPrompts>(new EditingPrompts()));
        var library = shell.Service<SnippetLibrary>();
        await library.CreatePackageAsync("Ops");
        var page = ShowPage(shell);

        // Item 0 of the package menu is Rename. The Assert.Same below ties it to the page's
        // command.
        var rename = PackageMenuItem(page, 0);
        Assert.Same(shell.Main.Snippets.RenamePackageCommand, rename.Command);
        // Execute does not await an async command, so the rename is waited for through the library
        // with Until.
        rename.Command.Execute(rename.CommandParameter);
        await Shell.Until(() => library.Packages.Single().Name == "Tools");

        // The menu is looked up again after the rename, because the row for the renamed package
        // may be a new container.
        var delete = PackageMenuItem(page, 1);
        Assert.Same(shell.Main.Snippets.DeletePackageCommand, delete.Command);
        delete.Command.Execute(delete.CommandParameter);
        // ConfirmPackageDeleteAsync answers yes, so the package count drops to zero.
        await Shell.Until(() => library.Packages.Count == 0);
    }

    /// <summary>The snippets page as the window's sidebar shows it.</summary>
    private static SnippetsView ShowPage(Shell shell)
    {
        // The window is created on first use and reused afterwards, so later calls show the same
        // page.
        var window = shell.Window();
        shell.Main.ShowPageCommand.Execute(shell.Main.Snippets);
        Dispatcher.UIThread.RunJobs();
        // Exactly one SnippetsView must be in the visual tree once the page is shown.
        return window.GetVisualDescendants().OfType<SnippetsView>().Single();
    }

    /// <summary>The <paramref name="item"/>th entry of the menu a package's row opens on a right click.</summary>
    private static MenuItem PackageMenuItem(SnippetsView page, int item)
    {
        // Flushes pending layout so that the scope list's containers exist before they are
        // searched.
        Dispatcher.UIThread.RunJobs();
        var scopes = page.FindControl<ItemsControl>("ScopeList")!;
        // Single works because each of these tests creates exactly one package.
        var row = scopes.GetRealizedContainers().Single(container => container.DataContext is SnippetScope { IsPackage: true });
        var owner = row.GetVisualDescendants().OfType<Button>().First(button => button.ContextMenu is not null);
        // The menu's items are only read after it opens and the queued jobs have run.
        owner.ContextMenu!.Open(owner);
        Dispatcher.UIThread.RunJobs();
        return (MenuItem)owner.ContextMenu.Items[item]!;
    }

    /// <summary>Fills in the editor dialog and saves it, names a package "Tools", and confirms deletes.</summary>
    private sealed class EditingPrompts : SnippetPrompts
    {
        /// <summary>
        /// The dialog is shown before the fields are set, so the save runs against a dialog that is
        /// on screen, as it would from a click.
        /// </summary>
        public override async Task<bool> EditSnippetAsync(SnippetEditorViewModel editor, CancellationToken cancellationToken = default)
        {
            var dialog = SnippetEditorDialog.For(editor);
            var closed = new TaskCompletionSource<bool>();
            // TrySetResult copes with Closed firing more than once.
            dialog.Closed += (_, _) => closed.TrySetResult(true);
            dialog.Show();
            editor.Name = "Disk";
            editor.Command = "df -h";
            editor.Category = "Ops";
            await editor.SaveCommand.ExecuteAsync(null);
            // Completes with true only once saving closes the dialog. If the dialog never closes,
            // this await never ends.
            return await closed.Task;
        }

        public override Task<bool> ConfirmSnippetDeleteAsync(string snippetName, CancellationToken cancellationToken = default) => Task.FromResult(true);

        public override Task<string?> AskForPackageNameAsync(FileActionPromptRequest request, CancellationToken cancellationToken = default) => Task.FromResult<string?>("Tools");

        public override Task<bool> ConfirmPackageDeleteAsync(string packageName, int snippetCount, CancellationToken cancellationToken = default) => Task.FromResult(true);

        public override Task<bool> RunSnippetAsync(RunSnippetViewModel run, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public override Task<bool> ConfirmRunAsync(SnippetRunConfirmation confirmation, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
