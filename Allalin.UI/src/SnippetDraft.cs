using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// What saving or updating a snippet asks for: the fields the snippet editor
/// collects.
/// </summary>
public sealed record SnippetDraft(
    string Name,
    string Command,
    string Description,
    string Category,
    IReadOnlyList<string> Tags,
    Guid? PackageId,
    bool AlwaysConfirm);
