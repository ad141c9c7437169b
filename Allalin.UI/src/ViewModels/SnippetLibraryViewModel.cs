using System;
using Avalonia.Collections;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.UI.Localization;
using Microsoft.Extensions.Logging;

namespace Allalin.UI.ViewModels;

/// <summary>The category chip above the snippet list — the category's name, or "All" for the one that clears the
/// filter — and how many snippets it covers, computed once when the filter is built rather than re-counted on each
/// render.</summary>
public sealed class SnippetCategoryFilter
{
  /// <summary>
  /// Immutable like the scope rows; a changed selection or count means the chips are rebuilt rather
  /// than updated.
  /// </summary>
  public SnippetCategoryFilter(string? category, int count, bool isSelected)
  {
    Category = category;
    Count = count;
    IsSelected = isSelected;
  }

  /// <summary>The category this chip filters by, or <see langword="null"/> for the "All" chip, which shows every
  /// snippet.</summary>
  public string? Category { get; }

  /// <summary>How many snippets the filter would show.</summary>
  public int Count { get; }

  /// <summary>True for the filter currently applied.</summary>
  public bool IsSelected { get; }

  /// <summary>What the chip reads — the category's name, or "All", with the count beside it.</summary>
  public string Label => $"{Category ?? Localized.Of("All")} ({Count.ToString(System.Globalization.CultureInfo.CurrentCulture)})";

  /// <summary>What a screen reader says for the chip, including whether it is the one selected.</summary>
  public string AccessibleName => IsSelected
    ? Localized.Format("{0}, category filter, selected", Label)
    : Localized.Format("{0}, category filter", Label);
}

/// <summary>One scope in the snippets sidebar: the library itself, the snippets with no package, or one package —
/// with its snippet count already computed, so the row renders without re-counting the whole library per item.</summary>
public sealed class SnippetScope
{
  /// <summary>
  /// Expected to be built fresh each time the sidebar is rebuilt; every value is fixed at
  /// construction, so a changed count or selection needs a new instance.
  /// </summary>
  public SnippetScope(SnippetScopeKind kind, Guid? packageId, string name, int count, bool isSelected)
  {
    Kind = kind;
    PackageId = packageId;
    Name = name;
    Count = count;
    IsSelected = isSelected;
  }

  public SnippetScopeKind Kind { get; }

  /// <summary>The package, set only when <see cref="Kind"/> is <see cref="SnippetScopeKind.Package"/>.</summary>
  public Guid? PackageId { get; }

  public string Name { get; }

  public int Count { get; }

  public bool IsSelected { get; }

  /// <summary>
  /// Lets the row show Rename and Delete only for packages, not for the library or no-package
  /// scopes.
  /// </summary>
  public bool IsPackage => Kind == SnippetScopeKind.Package;

  /// <summary>The count as text, for the row to show beside the name.</summary>
  public string CountText => Count.ToString(System.Globalization.CultureInfo.CurrentCulture);

  /// <summary>What a screen reader says the row is — its name, its snippet count, and whether it is selected.</summary>
  public string AccessibleName => IsSelected
    ? Localized.Format("{0}, {1} snippets, selected", Name, CountText)
    : Localized.Format("{0}, {1} snippets", Name, CountText);

  public string RenameText => Localized.Of("Rename package");

  public string DeleteText => Localized.Of("Delete package");

  /// <summary>What a screen reader says the More button is — what it acts on, not that it is simply a button, which
  /// the control type already says.</summary>
  public string MoreName => Localized.Format("More actions for {0}", Name);

  /// <summary>Whether this scope is the same scope as <paramref name="other"/>, so a newly built sidebar can keep
  /// the one the user already had selected.</summary>
  public bool IsSameScope(SnippetScope? other)
    => other is not null && other.Kind == Kind
      && ((other.PackageId is null && PackageId is null)
        || (other.PackageId is not null && other.PackageId == PackageId));
}

/// <summary>One tag chip in the snippets sidebar, with whether it is selected.</summary>
public sealed class SnippetTagFilter
{
  /// <summary>
  /// The tag is shown as given; any case folding happens where the chips are built, not here.
  /// </summary>
  public SnippetTagFilter(string tag, bool isSelected)
  {
    Tag = tag;
    IsSelected = isSelected;
  }

  public string Tag { get; }

  public bool IsSelected { get; }

  public string Label => Tag;

  /// <summary>What a screen reader says the chip is, including whether it is filtering the list.</summary>
  public string AccessibleName => IsSelected
    ? Localized.Format("Tag {0}, filtering", Tag)
    : Localized.Format("Tag {0}", Tag);
}
