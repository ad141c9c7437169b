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

namespace Allalin.Tests.UI.E;

/// <summary>The snippets panel beside a terminal runs a snippet in the terminal it follows.</summary>
[Collection(DataCollection.Name)]
public sealed class TerminalSnippetsPanelTests
{
    [AvaloniaFact]
    public async Task The_panel_runs_a_snippet_in_the_terminal_it_follows()
    {
        using var shell = await Shell.StartAsync(services => services.AddSingleton<SnippetPrompts>(new SnippetRunTests.Prompts(confirm: true)));
        await shell.Service<SnippetLibrary>().CreateAsync(new SnippetDraft("Answer", "echo panel-$((6 * 7))", "", "", [], null, false));
        var window = shell.Window();
        var tab = await shell.NewTerminalAsync();
        var panel = shell.Main.TerminalSnippets;

        panel.ToggleCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Same(tab, panel.Target);
        Assert.True(panel.CanSend);
        var view = window.GetVisualDescendants().OfType<TerminalSnippetsPanel>().Single();
        Assert.Equal(1, view.FindControl<ItemsControl>("PanelSnippetList")!.ItemCount);

        await panel.RunCommand.ExecuteAsync(panel.VisibleSnippets[0]);

        Assert.False(panel.FeedbackIsError, panel.Feedback);
        await Shell.Until(() => tab.Output.Contains("panel-42"));
    }
}
