using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.UI.Localization;
using Microsoft.Extensions.Logging;

namespace Allalin.UI.ViewModels;

/// <summary>Creates or edits one snippet: its name, the command it runs, an optional description and tags, and the
/// package it lives in.</summary>
public sealed partial class SnippetEditorViewModel : ViewModelBase
{
  private readonly SnippetLibrary _library;
  private readonly ILogger _logger;
  private readonly CancellationTokenSource _closing = new();

  /// <summary>Tells the view the snippet was saved.</summary>
  public event EventHandler? Saved;

  public ObservableCollection<SnippetPackageChoice> Packages { get; } = [];

  public ObservableCollection<string> Categories { get; } = [];

  public ObservableCollection<string> Tags { get; } = [];

  public SnippetEditorViewModel(SnippetLibrary library, ILogger logger, Snippet? editing = null,
    Guid? packageId = null)
  {
    ArgumentNullException.ThrowIfNull(library);
    ArgumentNullException.ThrowIfNull(logger);

    _library = library;
    _logger = logger;
    EditingId = editing?.Id;

    // The "No package" choice goes in first, ahead of the sorted packages, so index 0 is always it
    // and the fallback below can rely on that.
    Packages.Add(new SnippetPackageChoice(null, NoPackageText));
    foreach (var package in library.Packages.OrderBy(package => package.Name, StringComparer.CurrentCultureIgnoreCase))
    {
      Packages.Add(new SnippetPackageChoice(package.Id, package.Name));
    }

    // Categories come from the snippets themselves, not a separate list; "Docker" and "docker"
    // collapse to whichever the library lists first, and snippets with no category add nothing.
    foreach (var category in library.Snippets.Select(snippet => snippet.Category).OfType<string>()
      .Distinct(StringComparer.CurrentCultureIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase))
    {
      Categories.Add(category);
    }

    Name = editing?.Name;
    Description = editing?.Description;
    Category = editing?.Category;
    Command = editing?.Command;
    AlwaysConfirm = editing?.AlwaysConfirm ?? false;
    foreach (var tag in editing?.Tags ?? [])
    {
      Tags.Add(tag);
    }

    // Editing a snippet keeps its package. A new one starts where the list was filtered to, if anywhere.
    Guid? chosen = editing is null ? packageId : editing.PackageId;
    // Chosen is compared with each choice's package id; no match (a package since removed, or no
    // filter at all) falls back to the "No package" row at index 0, so the picker is never left
    // empty.
    SelectedPackage = Packages.FirstOrDefault(choice => choice.PackageId == chosen) ?? Packages[0];
  }

  /// <summary>The snippet being edited, or <see langword="null"/> for a new one.</summary>
  public Guid? EditingId { get; }

  public bool IsNew => !EditingId.HasValue;

  public string Title => IsNew ? Localized.Of("New snippet") : Localized.Of("Edit snippet");

  /// <summary>Labels for the fields and buttons — shared with the view, added here so a translator finds them all
  /// in one place.</summary>
  public static string NameLabel => Localized.Of("Name");
  public static string NamePlaceholder => Localized.Of("For example: Check disk space");
  public static string DescriptionLabel => Localized.Of("Description");
  public static string DescriptionPlaceholder => Localized.Of("What it does and when to use it (optional)");
  public static string CategoryLabel => Localized.Of("Category");
  public static string CategoryPlaceholder => Localized.Of("For example: Docker (optional)");
  public static string PackageLabel => Localized.Of("Package");
  public static string NoPackageText => Localized.Of("No package");
  public static string TagsLabel => Localized.Of("Tags");
  public static string TagsHint => Localized.Of("Type a tag and press Enter, or separate several with commas. Select a tag to edit it.");
  public static string NewTagPlaceholder => Localized.Of("Add a tag");
  public static string AddTagLabel => Localized.Of("Add");
  public static string EditTagHint => Localized.Of("Edit this tag");
  public static string RemoveTagName => Localized.Of("Remove this tag");
  public static string CommandLabel => Localized.Of("Command or script");
  public static string CommandHint => Localized.Of("One command, or several lines that run one after another in the terminal's shell.");
  public static string AlwaysConfirmLabel => Localized.Of("Always ask before running this snippet");
  public static string CancelLabel => Localized.Of("Cancel");
  /// <summary>The button that ends an edit: create the snippet a new one asks for, save changes to an existing one.</summary>
  public string SaveLabel => IsNew ? Localized.Of("Create snippet") : Localized.Of("Save changes");

  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
  public partial string Name { get; set; }

  [ObservableProperty]
  public partial string? Description { get; set; }

  [ObservableProperty]
  public partial string? Category { get; set; }

  [ObservableProperty]
  public partial SnippetPackageChoice SelectedPackage { get; set; }

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(DestructiveWarning))]
  [NotifyPropertyChangedFor(nameof(HasDestructiveWarning))]
  [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
  public partial string? Command { get; set; }

  [ObservableProperty]
  public partial bool AlwaysConfirm { get; set; }

  /// <summary>The tag being typed now; pressing Enter, or choosing Add, turns it into a chip.</summary>
  [ObservableProperty]
  public partial string? NewTag { get; set; }

  /// <summary>A problem with the tag being added — a duplicate, or more than <see cref="SnippetRules.MaxTagCount"/>
  /// in all. Shown beside the Add button.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(HasTagError))]
  public partial string? TagError { get; private set; }

  /// <summary>A problem that stopped the save — the form is not acceptable, the snippet was deleted, or the save
  /// failed. It clears as soon as the name or the command changes.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(HasError))]
  public partial string? Error { get; private set; }

  /// <summary>True while the snippet is being saved, so the button cannot be pressed twice.</summary>
  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
  public partial bool IsSaving { get; private set; }

  public bool HasTagError => TagError is not null;

  public bool HasError => Error is not null;

  public bool HasTags => Tags.Count > 0;

  /// <summary>What is destructive about the command, or <see langword="null"/> when nothing is — shown under the
  /// command so the user knows Allalin will not let it run without asking first, and why.</summary>
  public string? DestructiveWarning
  {
    get
    {
      var problems = SnippetSafety.DestructiveParts(Command);

      return problems is { Count: > 0 }
        ? Localized.Format("Looks destructive ({0}). Allalin will always ask before running it.", string.Join(", ", problems))
        : null;
    }
  }

  public bool HasDestructiveWarning => DestructiveWarning is not null;

  /// <summary>Called when the editor is navigated away from, to abandon any save still in flight.</summary>
  public void CancelPendingWork() => _closing.Cancel();

  /// <summary>Adds the tag being typed, whether Enter or the Add button was used — and refuses a duplicate rather
  /// than quietly keeping one. Also what Save does with a tag still in the box, so typing a tag and pressing Save
  /// keeps it.</summary>
  [RelayCommand]
  private void AddTag() => AddPendingTags();

  [RelayCommand]
  private void RemoveTag(string? tag)
  {
    // Remove returns false for a tag not in the list, so a stale click changes nothing and keeps
    // any tag error.
    if (tag is not null && Tags.Remove(tag))
    {
      TagError = null;
      OnPropertyChanged(nameof(HasTags));
    }
  }

  /// <summary>Takes a tag back out of the list and puts it in the box, so its spelling can be changed — removing it
  /// so the result does not have both.</summary>
  [RelayCommand]
  private void EditTag(string? tag)
  {
    if (tag is null || !Tags.Remove(tag))
    {
      return;
    }

    OnPropertyChanged(nameof(HasTags));
    // A tag typed but not yet added is kept: the edited tag is appended after a comma, so "web" in
    // the box and editing "prod" gives "web, prod", which the comma split turns back into two
    // tags.
    NewTag = string.IsNullOrWhiteSpace(NewTag) ? tag : $"{NewTag.Trim()}, {tag}";
  }

  private bool CanSave()
    => !IsSaving && !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Command);

  [RelayCommand(CanExecute = nameof(CanSave))]
  private async Task SaveAsync()
  {
    // A tag still being typed counts, so pressing Save with one in the box does not lose it.
    if (!CanSave() || !AddPendingTags())
    {
      return;
    }

    if (ProblemWithTheForm() is { } problem)
    {
      Error = problem;
      return;
    }

    // Only the name is trimmed here; the command is passed as typed, and the library applies its
    // own clipping, matched by the checks below.
    var draft = new SnippetDraft(Name.Trim(), Command, Description, Category, [.. Tags], SelectedPackage?.PackageId,
      AlwaysConfirm);
    IsSaving = true;
    try
    {
      if (EditingId is { } id)
      {
        // A null result means the snippet was removed while it was open; this is reported rather
        // than creating a new one in its place.
        if (await _library.EditAsync(id, draft, _closing.Token) is null)
        {
          Error = Localized.Of("This snippet has been deleted, so it cannot be saved.");
          return;
        }
      }
      else
      {
        await _library.CreateAsync(draft, _closing.Token);
      }
    }
    // The editor was left while saving; that is not a failure to report.
    catch (OperationCanceledException)
    {
      return;
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "A snippet could not be saved");
      Error = Localized.Of("Allalin could not save this snippet. Try again.");
      return;
    }
    finally
    {
      // Cleared on every path, including the early return after a deleted snippet, so the Save
      // button is never left disabled.
      IsSaving = false;
    }

    // Raised only after a save that completed; the returns on cancel, failure or a deleted snippet
    // skip it, so the view stays open with the message.
    Saved?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>Why the form is not acceptable as it stands, or <see langword="null"/> when it is — the same
  /// clipping the library itself applies, checked first so the button never offers to save something that will be
  /// quietly cut short.</summary>
  private string? ProblemWithTheForm()
  {
    var name = Name?.Trim() ?? string.Empty;
    // Control characters include line breaks, so a pasted multi-line name is refused, matching the
    // "on one line" message.
    if (name.Length > 120 || name.Any(char.IsControl))
    {
      return Localized.Format("A name can be at most {0} characters on one line.", 120);
    }

    if ((Category?.Trim().Length ?? 0) > 40)
    {
      return Localized.Format("A category can be at most {0} characters long.", 40);
    }

    if ((Description?.Trim().Length ?? 0) > 1000)
    {
      return Localized.Format("A description can be at most {0} characters long.", 1000);
    }

    // Line endings are normalised before counting, so a Windows "\r\n" counts as one character and
    // trailing blank lines are not counted against the limit.
    if (SnippetRules.NormalizeLineEndings(Command).TrimEnd().Length > 65536)
    {
      return Localized.Format("A command can be at most {0} characters long.", 65536);
    }

    return null;
  }

  /// <summary>Adds what is in the tag box to the list, or reports why it cannot. <see langword="true"/> when nothing
  /// is left to add or it all went in; <see langword="false"/> when a tag was refused, with the chips and the box
  /// left as they are so the refused tag can be corrected.</summary>
  private bool AddPendingTags()
  {
    // Separated by commas, so "production, read-only" can go in as one tag or two.
    var pending = (NewTag ?? string.Empty).Split(',').Select(SnippetRules.CleanTag).Where(piece => piece.Length > 0)
      .ToList();

    if (pending.Count == 0)
    {
      NewTag = null;
      return true;
    }

    // The existing chips are copied into a set with the tag comparer, so a duplicate is caught
    // whether it matches a chip already there or an earlier piece in the same box.
    var kept = new HashSet<string>(Tags, ConnectionTags.Comparer);
    foreach (var tag in pending)
    {
      if (!SnippetRules.IsAllowedTag(tag))
      {
        TagError = Localized.Format("A tag can be at most {0} characters long.", SnippetRules.MaxTagLength);
        return false;
      }

      if (!kept.Add(tag))
      {
        TagError = Localized.Format("“{0}” is already a tag on this snippet.", tag);
        return false;
      }
    }

    // The library would cut the rest off without saying, so the limit is enforced here where it can be told about.
    if (kept.Count > SnippetRules.MaxTagCount)
    {
      TagError = Localized.Format("A snippet can have at most {0} tags.", SnippetRules.MaxTagCount);
      return false;
    }

    // Chips are added only after every piece passed, so a refusal part-way leaves the list
    // unchanged.
    foreach (var tag in pending)
    {
      Tags.Add(tag);
    }

    NewTag = null;
    TagError = null;
    OnPropertyChanged(nameof(HasTags));

    return true;
  }

  // Changing a field the user is fixing clears the old message, so it does not sit on a form it no longer describes.
  partial void OnNameChanged(string value) => Error = null;

  partial void OnCommandChanged(string? value) => Error = null;

  /// <summary>
  /// Any keystroke in the tag box drops the old message, since it described the text that was
  /// there.
  /// </summary>
  partial void OnNewTagChanged(string? value) => TagError = null;
}
