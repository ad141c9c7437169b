/*
 * Records describe snippet destinations, each opened asynchronously into a terminal tab, plus sort
 * choices shown by label.
 */
using Allalin.Security;

namespace Allalin.UI.ViewModels;

public sealed record SnippetTarget(
    string Label,
    bool IsAvailable,
    bool OpensANewTerminal,
    Func<CancellationToken, Task<TerminalTabViewModel>> Open)
{
    public TerminalTabViewModel? Tab { get; init; }
    public bool IsOnScreen { get; init; }
    public string? ConnectionName { get; init; }
}

public sealed record SnippetSortChoice(SnippetSort Sort, string Label)
{
    /// <summary>
    /// Controls that render items through ToString display Label rather than the record's default
    /// text.
    /// </summary>
    public override string ToString() => Label;
}
