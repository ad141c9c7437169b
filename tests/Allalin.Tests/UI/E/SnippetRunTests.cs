using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.Terminal;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.E;

/// <summary>Snippets from the library run in a terminal, asking first where they must.</summary>
[Collection(DataCollection.Name)]
public sealed class SnippetRunTests : IDisposable
{
    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task A_snippet_runs_in_a_local_terminal_and_its_run_is_counted()
    {
        var library = await LibraryAsync();
        var snippet = await library.CreateAsync(new SnippetDraft("Answer", "echo snippet-$((6 * 7))", "", "", [], null, false));
        using var tab = await LocalTabAsync();

        var outcome = await new SnippetRunner(library, new Prompts(confirm: true), null, NullLogger.Instance).RunAsync(snippet, tab);

        Assert.True(outcome.Succeeded, outcome.Message);
        await LocalTerminalTests.Eventually(() => tab.Output.Contains("snippet-42"));
        Assert.Equal(1, library.Find(snippet.Id)!.RunCount);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_destructive_snippet_runs_only_once_the_run_is_confirmed(bool confirmed)
    {
        var library = await LibraryAsync();
        var marker = Path.Combine(_data.Path, "marker");
        File.WriteAllText(marker, string.Empty);
        var snippet = await library.CreateAsync(new SnippetDraft("Tidy", $"rm {marker}", "", "", [], null, false));
        var prompts = new Prompts(confirmed);
        using var tab = await LocalTabAsync();

        var outcome = await new SnippetRunner(library, prompts, null, NullLogger.Instance).RunAsync(snippet, tab);

        Assert.Equal(["rm " + marker], Assert.Single(prompts.Asked).DestructiveParts);
        Assert.Equal(confirmed, outcome.Succeeded);
        if (confirmed)
        {
            await LocalTerminalTests.Eventually(() => !File.Exists(marker));
        }
        else
        {
            await Task.Delay(300);
            Assert.True(File.Exists(marker));
            Assert.Equal(0, library.Find(snippet.Id)!.RunCount);
        }
    }

    private async Task<SnippetLibrary> LibraryAsync()
    {
        var library = new SnippetLibrary(new SnippetRepository(_data.Contexts), NullLogger<SnippetLibrary>.Instance);
        await library.LoadAsync();
        return library;
    }

    private static async Task<TerminalTabViewModel> LocalTabAsync()
    {
        var sessions = new PtyTerminalSessions(new TerminalPreferences(), NullLogger<PtyTerminalSessions>.Instance);
        var launch = new TerminalLaunch("/bin/sh", [], Path.GetTempPath(), "sh");
        var tab = new TerminalTabViewModel("sh", "sh", (columns, rows, token) => sessions.StartAsync(launch, columns, rows, token),
            remoteConnectionId: null, scrollback: 100, new LocalTerminalTests.InlineDispatcher(), _ => { }, _ => { });
        await tab.StartAsync();
        await LocalTerminalTests.Eventually(() => tab.Output.Length > 0);
        return tab;
    }

    /// <summary>Answers the run confirmation as told, and remembers what it was asked.</summary>
    internal sealed class Prompts(bool confirm) : SnippetPrompts
    {
        public List<SnippetRunConfirmation> Asked { get; } = [];

        public override Task<bool> ConfirmRunAsync(SnippetRunConfirmation confirmation, CancellationToken cancellationToken = default)
        {
            Asked.Add(confirmation);
            return Task.FromResult(confirm);
        }

        public override Task<bool> EditSnippetAsync(SnippetEditorViewModel editor, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public override Task<bool> RunSnippetAsync(RunSnippetViewModel run, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public override Task<string?> AskForPackageNameAsync(FileActionPromptRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public override Task<bool> ConfirmSnippetDeleteAsync(string snippetName, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public override Task<bool> ConfirmPackageDeleteAsync(string packageName, int snippetCount, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
