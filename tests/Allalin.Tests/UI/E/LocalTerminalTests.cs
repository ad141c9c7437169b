using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.Terminal;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.E;

[Collection(DataCollection.Name)]
public sealed class LocalTerminalTests : IDisposable
{
    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task A_local_terminal_echoes_a_snippet_through_the_pty_and_its_start_is_logged()
    {
        await using var log = new ApplicationLog(new ApplicationLogStore(_data.Contexts), NullLogger<ApplicationLog>.Instance);
        TerminalSessions sessions = new LoggedTerminalSessions(
            new PtyTerminalSessions(new TerminalPreferences(TerminalSettings.Default with { ShellPath = "/bin/sh" }), NullLogger<PtyTerminalSessions>.Instance), log);
        using var tab = new TerminalTabViewModel("sh", "sh",
            (columns, rows, token) => sessions.StartAsync(sessions.LaunchForANewTab(), columns, rows, token),
            remoteConnectionId: null, scrollback: 100, new InlineDispatcher(), _ => { }, _ => { });

        await tab.StartAsync();
        Assert.True(tab.IsLive, tab.Problem);
        await Eventually(() => tab.Output.Length > 0);

        Assert.Equal(SnippetSendResult.Sent, await tab.SendSnippetAsync("echo allalin-$((6 * 7))", runNow: true));
        await Eventually(() => tab.Output.Contains("allalin-42"));
        await log.FlushAsync();
        var started = Assert.Single(await log.QueryAsync(ApplicationLogQuery.Everything));
        Assert.Equal(("terminal.started", ApplicationLogSources.LocalTerminal), (started.EventCode, started.Source));
    }

    [Fact]
    public async Task A_shell_that_has_exited_takes_no_more_snippets()
    {
        var sessions = new PtyTerminalSessions(new TerminalPreferences(), NullLogger<PtyTerminalSessions>.Instance);
        using var tab = new TerminalTabViewModel("sh", "sh",
            (columns, rows, token) => sessions.StartAsync(new TerminalLaunch("/bin/sh", [], Path.GetTempPath(), "sh"), columns, rows, token),
            remoteConnectionId: null, scrollback: 100, new InlineDispatcher(), _ => { }, _ => { });
        await tab.StartAsync();
        await Eventually(() => tab.Output.Length > 0);

        await tab.SendSnippetAsync("exit 3", runNow: true);
        await Eventually(() => tab.State == TerminalTabState.Exited);

        Assert.Equal(SnippetSendResult.NotConnected, await tab.SendSnippetAsync("ls", runNow: true));
    }

    internal static async Task Eventually(Func<bool> condition)
    {
        for (var wait = 0; wait < 400 && !condition(); wait++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }

    internal sealed class InlineDispatcher : IUiDispatcher
    {
        private readonly Lock _sync = new();

        public bool IsOnUiThread => true;

        public void Post(Action action)
        {
            lock (_sync)
            {
                action();
            }
        }
    }
}
