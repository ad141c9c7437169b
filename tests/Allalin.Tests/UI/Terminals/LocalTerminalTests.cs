/*
 * Tests open a local terminal through the Shell harness, send snippets to it, and poll its Output
 * and State for the result.
 */
using Avalonia.Headless.XUnit;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Terminals;

/// <summary>Local terminals as the window's New terminal opens them.</summary>
[Collection(DataCollection.Name)]
public sealed class LocalTerminalTests
{
    [AvaloniaFact]
    public async Task A_local_terminal_echoes_a_snippet_through_the_pty_and_its_start_is_logged()
    {
        using var shell = await Shell.StartAsync();
        var tab = await shell.NewTerminalAsync();

        Assert.True(tab.IsLive, tab.Problem);
        // The output "allalin-42" appears only once the shell has evaluated $((6 * 7)), so the
        // check proves the command ran through the pty rather than being echoed.
        Assert.Equal(SnippetSendResult.Sent, await tab.SendSnippetAsync("echo allalin-$((6 * 7))", runNow: true));
        await Shell.Until(() => tab.Output.Contains("allalin-42"));
        var log = shell.Service<ApplicationLog>();
        // The log is flushed first, so the start entry can be found by the query.
        await log.FlushAsync();
        var started = Assert.Single(await log.QueryAsync(ApplicationLogQuery.Everything), entry => entry.EventCode == "terminal.started");
        Assert.Equal(ApplicationLogSources.LocalTerminal, started.Source);
    }

    [AvaloniaFact]
    public async Task A_shell_that_has_exited_takes_no_more_snippets()
    {
        using var shell = await Shell.StartAsync();
        var tab = await shell.NewTerminalAsync();

        // "exit 3" ends the shell. Once the tab reports Exited, a further snippet is refused as
        // NotConnected.
        await tab.SendSnippetAsync("exit 3", runNow: true);
        await Shell.Until(() => tab.State == TerminalTabState.Exited);

        Assert.Equal(SnippetSendResult.NotConnected, await tab.SendSnippetAsync("ls", runNow: true));
    }
}
