using System;
using System.Threading.Tasks;

namespace Allalin.UI.ViewModels;

/// <summary>What the snippets page's cards are scoped to.</summary>
public enum SnippetScopeKind
{
    /// <summary>
    /// All is zero, so the page opens on every snippet.
    /// </summary>
    All = 0,
    Unfiled,
    Package,
}

/// <summary>The sort dropdown's whole vocabulary.</summary>
public enum SnippetSort
{
    /// <summary>
    /// LastUsed is zero, the order used unless another is chosen.
    /// </summary>
    LastUsed = 0,
    MostUsed,
    Name,
    Newest,
}

/// <summary>
///     Why a run didn't happen, where the view says something different for each. A refusal never sends anything,
///     unlike a <see cref="Failed" />.
/// </summary>
public enum SnippetSendResult
{
    /// <summary>
    /// Only Sent and Failed ever send anything; every other value is a refusal.
    /// </summary>
    Sent = 0,
    NotConnected,
    MultilineNeedsBracketedPaste,
    Empty,
    Failed
}

/// <summary>What a snippet card's buttons do.</summary>
public interface ISnippetCardActions
{
    /// <summary>
    /// Lets the view hide or disable copy where copying isn't possible.
    /// </summary>
    bool CanCopy { get; }

    /// <summary>
    /// When pasteOnly is set, the snippet is pasted without being run.
    /// </summary>
    Task RunAsync(SnippetCardViewModel card, bool pasteOnly);
    Task CopyAsync(SnippetCardViewModel card);
    Task EditAsync(SnippetCardViewModel card);
    Task DuplicateAsync(SnippetCardViewModel card);
    /// <summary>
    /// A null package id moves the snippet out of every package, making it unfiled.
    /// </summary>
    Task MoveAsync(SnippetCardViewModel card, Guid? packageId);
    Task ToggleAlwaysAskAsync(SnippetCardViewModel card);
    Task DeleteAsync(SnippetCardViewModel card);
}
