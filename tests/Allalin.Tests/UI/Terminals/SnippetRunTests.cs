/*
 * Snippets are run through SnippetRunner into a local terminal opened by Shell.NewTerminalAsync.
 * The program's SnippetPrompts are swapped for Prompts, which answers every run confirmation with
 * a fixed value and records what it was asked. One test checks the shell's output and the
 * library's run count after a plain run. A theory runs an rm snippet with the confirmation
 * answered yes and then no, and checks that the run waits for that answer.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Terminals;

/// <summary>Snippets from the library run in a terminal, asking first where they must.</summary>
[Collection(DataCollection.Name)]
public sealed class SnippetRunTests
{
    [AvaloniaFact]
    public async Task A_snippet_runs_in_a_local_terminal_and_its_run_is_counted()
    {
        // Registered after AddAllalinServices and before the provider is built, so this singleton
        // is the SnippetPrompts that GetRequiredService resolves.
        using var shell = await Shell.StartAsync(services => services.AddSingleton<SnippetPrompts>(new Prompts(confirm: true)));
        var library = shell.Service<SnippetLibrary>();
        // The command holds $((6 * 7)) and never the text 42, so "snippet-42" can only show up in
        // the output if the shell actually ran it.
        var snippet = await library.CreateAsync(new SnippetDraft("Answer", "echo snippet-$((6 * 7))", "", "", [], null, false));
        var tab = await shell.NewTerminalAsync();

        // The tab is live and this snippet is not destructive, so the run is not expected to stop
        // at a confirmation; Prompts answers yes anyway.
        var outcome = await shell.Service<SnippetRunner>().RunAsync(snippet, tab);

        Assert.True(outcome.Succeeded, outcome.Message);
        // Output arrives asynchronously, so Until pumps the interface thread and polls for up to
        // twenty seconds.
        await Shell.Until(() => tab.Output.Contains("snippet-42"));
        // Only a run that took place is counted. The rejected case in the theory below expects 0.
        Assert.Equal(1, library.Find(snippet.Id)!.RunCount);
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_destructive_snippet_runs_only_once_the_run_is_confirmed(bool confirmed)
    {
        // Kept in a variable so that Asked can be read after the run.
        var prompts = new Prompts(confirmed);
        using var shell = await Shell.StartAsync(services => services.AddSingleton<SnippetPrompts>(prompts));
        var library = shell.Service<SnippetLibrary>();
        // The marker sits in the test's own data folder, so the rm reaches nothing outside it.
        var marker = Path.Combine(shell.DataPath, "marker");
        File.WriteAllText(marker, string.Empty);
        var snippet = await library.CreateAsync(new SnippetDraft("Tidy", $"rm {marker}", "", "", [], null, false));
        var tab = await shell.NewTerminalAsync();

        var outcome = await shell.Service<SnippetRunner>().RunAsync(snippet, tab);

        // Asked exactly once, whatever the answer. The destructive part is the whole rm command
        // with the marker's path filled in.
        Assert.Equal(["rm " + marker], Assert.Single(prompts.Asked).DestructiveParts);
        // The outcome follows the answer: success when the run is confirmed, failure when it is
        // declined.
        Assert.Equal(confirmed, outcome.Succeeded);
        if (confirmed)
        {
            await Shell.Until(() => !File.Exists(marker));
        }
        else
        {
            // Gives a run that was wrongly sent time to delete the file before the file is
            // checked.
            await Task.Delay(300);
            Assert.True(File.Exists(marker));
            Assert.Equal(0, library.Find(snippet.Id)!.RunCount);
        }
    }

    /// <summary>Answers the run confirmation as told, and remembers what it was asked.</summary>
    internal sealed class Prompts(bool confirm) : SnippetPrompts
    {
        /// <summary>
        /// Filled in the order ConfirmRunAsync is called.
        /// </summary>
        public List<SnippetRunConfirmation> Asked { get; } = [];

        public override Task<bool> ConfirmRunAsync(SnippetRunConfirmation confirmation, CancellationToken cancellationToken = default)
        {
            Asked.Add(confirmation);
            return Task.FromResult(confirm);
        }

        /// <summary>
        /// The remaining prompts throw, so a run that strays into an editor or another dialog fails
        /// loudly instead of waiting.
        /// </summary>
        public override Task<bool> EditSnippetAsync(SnippetEditorViewModel editor, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public override Task<bool> RunSnippetAsync(RunSnippetViewModel run, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public override Task<string?> AskForPackageNameAsync(FileActionPromptRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public override Task<bool> ConfirmSnippetDeleteAsync(string snippetName, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public override Task<bool> ConfirmPackageDeleteAsync(string packageName, int snippetCount, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
