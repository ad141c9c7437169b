using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.Terminal;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.E;

/// <summary>The snippets panel beside a terminal runs a snippet in the terminal it follows.</summary>
[Collection(DataCollection.Name)]
public sealed class TerminalSnippetsPanelTests : IDisposable
{
    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    [AvaloniaFact]
    public async Task The_panel_runs_a_snippet_in_the_terminal_it_follows()
    {
        var library = new SnippetLibrary(new SnippetRepository(_data.Contexts), NullLogger<SnippetLibrary>.Instance);
        await library.LoadAsync();
        await library.CreateAsync(new SnippetDraft("Answer", "echo panel-$((6 * 7))", "", "", [], null, false));
        var runner = new SnippetRunner(library, new SnippetRunTests.Prompts(confirm: true), null, NullLogger.Instance);
        var sessions = new PtyTerminalSessions(new TerminalPreferences(), NullLogger<PtyTerminalSessions>.Instance);
        var launch = new TerminalLaunch("/bin/sh", [], Path.GetTempPath(), "sh");
        using var tab = new TerminalTabViewModel("sh", "sh", (columns, rows, token) => sessions.StartAsync(launch, columns, rows, token),
            null, 100, AvaloniaUiDispatcher.Instance, _ => { }, _ => { });
        await tab.StartAsync();
        using var panel = new TerminalSnippetsViewModel(runner, AvaloniaUiDispatcher.Instance, NullLogger.Instance, () => { });
        var view = new TerminalSnippetsPanel { DataContext = panel };
        new Window { Content = view }.Show();

        panel.Follow(tab);
        Dispatcher.UIThread.RunJobs();
        Assert.True(panel.CanSend);
        Assert.Equal(1, view.FindControl<ItemsControl>("PanelSnippetList")!.ItemCount);

        await Until(() => tab.Output.Length > 0);
        await panel.RunCommand.ExecuteAsync(panel.VisibleSnippets[0]);

        Assert.False(panel.FeedbackIsError, panel.Feedback);
        await Until(() => tab.Output.Contains("panel-42"));
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var wait = 0; wait < 800 && !condition(); wait++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        Assert.True(condition());
    }
}
