using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>Package name displayed in a given snippet's move menu.</summary>
/// <param name="Name">Localized target package name.</param>
/// <param name="IsCurrent">True when the snippet is already in the target.</param>
/// <param name="MoveCommand">Command that moves the snippet to the target.</param>
public sealed record SnippetMoveTarget(string Name, bool IsCurrent, ICommand MoveCommand)
{
    /// <summary>True when selecting the target changes package assignment.</summary>
    public bool CanMove => !IsCurrent;
}

/// <summary>
/// Snippet presented as a card: description, the command that will run, how risky it looks,
/// and when it was last used — everything a busy person needs before they run something.
/// </summary>
public sealed class SnippetCardViewModel
{
    /// <summary>How many lines of a multiline command the collapsed card shows before eliding.</summary>
    public const int PreviewLineCount = 6;

    /// <summary>Creates a card around <paramref name="snippet"/>.</summary>
    /// <param name="snippet">The snippet this card represents.</param>
    /// <param name="packageName">Resolved owning package name, if it still exists.</param>
    /// <param name="clock">Clock used to phrase <see cref="LastUsedText"/>; defaults to the system clock.</param>
    /// <param name="actions">Handler for run and copy; the card cannot do either itself.</param>
    /// <param name="packages">Existing packages that can receive the move action.</param>
    public SnippetCardViewModel(Snippet snippet,
                                string? packageName,
                                TimeProvider? clock = null,
                                ISnippetCardActions? actions = null,
                                IReadOnlyList<SnippetPackage>? packages = null)
    {
        // A null snippet is rejected here, before any property reads it.
        ArgumentNullException.ThrowIfNull(snippet);

        Snippet = snippet;
        PackageName = packageName;
        HasActions = actions is not null;

        // Every command except copy can execute only when HasActions is true, so the
        // null-forgiving actions! is reached only with a handler present. The enabled state is
        // evaluated only when the command asks; nothing here raises CanExecuteChanged.
        RunCommand = new AsyncRelayCommand(() => actions!.RunAsync(this, false), () => HasActions);
        PasteCommand = new AsyncRelayCommand(() => actions!.RunAsync(this, true), () => HasActions);
        // Copy also depends on the handler's CanCopy, which is read each time the command is
        // queried. It is false, not an exception, when there is no handler.
        CopyCommand = new AsyncRelayCommand(() => actions!.CopyAsync(this), () => actions?.CanCopy == true);
        EditCommand = new AsyncRelayCommand(() => actions!.EditAsync(this), () => HasActions);
        DuplicateCommand = new AsyncRelayCommand(() => actions!.DuplicateAsync(this), () => HasActions);
        ToggleAlwaysAskCommand = new AsyncRelayCommand(() => actions!.ToggleAlwaysAskAsync(this), () => HasActions);
        DeleteCommand = new AsyncRelayCommand(() => actions!.DeleteAsync(this), () => HasActions);
        // A display-only card without actions gets an empty MoveTargets list, never null, so the
        // move menu has nothing to bind to.
        List<SnippetMoveTarget> moveTargets = [];
        if (actions is not null)
        {
            // The "No package" entry always comes first and is current when the snippet has no
            // PackageId. Choosing it moves the snippet with a null id, which clears the
            // assignment.
            moveTargets.Add(new SnippetMoveTarget(
                Localized.Of("No package"),
                snippet.PackageId is null,
                new AsyncRelayCommand(() => actions.MoveAsync(this, null))));
            // A null packages list is treated as empty, leaving only the "No package" entry.
            // Packages are ordered by name in the current culture, ignoring case, so the menu
            // order can change with the UI culture.
            foreach (SnippetPackage package in (packages ?? []).OrderBy(
                package => package.Name,
                StringComparer.CurrentCultureIgnoreCase))
            {
                // The id is copied into a local for the lambda, so each move command keeps the id
                // of its own package.
                Guid id = package.Id;
                // A package whose id equals the snippet's PackageId is marked current, and its
                // CanMove is then false. A snippet whose PackageId matches no listed package has
                // no current entry.
                moveTargets.Add(new SnippetMoveTarget(
                    package.Name,
                    snippet.PackageId == id,
                    new AsyncRelayCommand(() => actions.MoveAsync(this, id))));
            }
        }
        MoveTargets = moveTargets;

        // Only '\n' separates lines, so a "\r\n" command keeps a trailing '\r' on each line, and
        // LineCount counts the pieces. An empty command still yields one line, and a trailing
        // newline adds an empty last line, so "ls\n" counts as 2.
        string[] lines = snippet.Command.Split('\n');
        LineCount = lines.Length;
        // Elision happens only past PreviewLineCount lines. A 6-line command is shown whole; a
        // 7-line one shows its first 6 lines and then a "…" line, so the preview is never longer
        // than 7 lines.
        CommandPreview = lines.Length <= PreviewLineCount
            ? snippet.Command
            : string.Join('\n', lines.Take(PreviewLineCount)) + "\n…";

        // Tags holds the snippet's list as given, while Matches reads Snippet.Tags directly.
        Tags = snippet.Tags;

        // Stored ticks are taken as UTC with a zero offset before being phrased relative to the
        // clock. A null clock is passed through to TimestampText.Relative unchanged.
        LastUsedText = snippet.LastUsedAtUtcTicks is { } ticks
            ? Localized.Format(
                "Last run {0}",
                TimestampText.Relative(new DateTimeOffset(ticks, TimeSpan.Zero), clock))
            : Localized.Of("Never run");
    }

    /// <summary>The represented snippet.</summary>
    public Snippet Snippet { get; }

    /// <summary>Localized run menu item label.</summary>
    public static string RunMenuText => Localized.Of("Run in terminal…");

    /// <summary>Localized paste menu item label.</summary>
    public static string PasteMenuText => Localized.Of("Paste into terminal…");

    /// <summary>Localized copy menu item label.</summary>
    public static string CopyMenuText => Localized.Of("Copy command");

    /// <summary>Localized edit menu item label.</summary>
    public static string EditMenuText => Localized.Of("Edit");

    /// <summary>Localized duplicate menu item label.</summary>
    public static string DuplicateMenuText => Localized.Of("Duplicate");

    /// <summary>Localized move menu item label.</summary>
    public static string MoveMenuText => Localized.Of("Move to package");

    /// <summary>Localized always-ask menu item label.</summary>
    public static string AlwaysAskMenuText => Localized.Of("Always ask before running");

    /// <summary>Localized delete menu item label.</summary>
    public static string DeleteMenuText => Localized.Of("Delete");

    /// <summary>True when a handler was supplied — cards created purely for display skip the buttons entirely.</summary>
    public bool HasActions { get; }

    /// <summary>Runs the command after confirmation when this snippet requires it. Disabled when there is no handler.</summary>
    public IAsyncRelayCommand RunCommand { get; }

    /// <summary>Pastes the command into the terminal without submitting it. Disabled when there is no handler.</summary>
    public IAsyncRelayCommand PasteCommand { get; }

    /// <summary>Copies the command to the clipboard. Disabled when there is no handler or no clipboard.</summary>
    public IAsyncRelayCommand CopyCommand { get; }

    /// <summary>Opens this snippet in the snippet editor. Disabled when there is no handler.</summary>
    public IAsyncRelayCommand EditCommand { get; }

    /// <summary>Creates an editable copy of this snippet. Disabled when there is no handler.</summary>
    public IAsyncRelayCommand DuplicateCommand { get; }

    /// <summary>Toggles unconditional confirmation. Disabled when there is no handler.</summary>
    public IAsyncRelayCommand ToggleAlwaysAskCommand { get; }

    /// <summary>Deletes the snippet after confirmation. Disabled when there is no handler.</summary>
    public IAsyncRelayCommand DeleteCommand { get; }

    /// <summary>Loaded package choices available from this snippet's move menu.</summary>
    public IReadOnlyList<SnippetMoveTarget> MoveTargets { get; }

    /// <summary>True when this exact snippet asks no matter what.</summary>
    public bool AlwaysAsks => Snippet.AlwaysConfirm;

    /// <inheritdoc cref="Snippet.Id"/>
    public Guid Id => Snippet.Id;

    /// <inheritdoc cref="Snippet.Name"/>
    public string Name => Snippet.Name;

    /// <inheritdoc cref="Snippet.Description"/>
    public string? Description => Snippet.Description;

    /// <summary><see langword="true"/> when the snippet has prose to show.</summary>
    public bool HasDescription => !string.IsNullOrEmpty(Snippet.Description);

    /// <inheritdoc cref="Snippet.Category"/>
    public string? Category => Snippet.Category;

    /// <summary><see langword="true"/> when the snippet would fall under a category heading.</summary>
    public bool HasCategory => !string.IsNullOrEmpty(Snippet.Category);

    /// <summary>Name of the snippet package this card belongs to; <see langword="null"/> when ungrouped.</summary>
    public string? PackageName { get; }

    /// <summary><see langword="true"/> when the snippet belongs to a package.</summary>
    public bool HasPackage => PackageName is not null;

    /// <summary>
    /// True when the snippet has a package whose name differs from its category,
    /// so the package badge is never a second copy of the same word.
    /// </summary>
    public bool ShowsPackageChip => HasPackage &&
                                    !string.Equals(PackageName, Category, StringComparison.CurrentCultureIgnoreCase);

    /// <inheritdoc cref="Snippet.Command"/>
    public string Command => Snippet.Command;

    /// <summary>The first <see cref="PreviewLineCount"/> lines of the command, elided if there are more.</summary>
    public string CommandPreview { get; }

    /// <summary>The command's first line. The collapsed header uses this so the gesture that expands
    /// the card reads as expanding it, not as swapping in an equally large block of monospace text.</summary>
    public string FirstLine => Snippet.Command.Split('\n')[0];

    /// <summary>How many lines the command has.</summary>
    public int LineCount { get; }

    /// <summary><see langword="true"/> when the command spans more than one line — the reason a card previews it.</summary>
    public bool IsMultiline => LineCount > 1;

    /// <summary>"3 lines", for the multiline preview heading.</summary>
    public string LineCountText => Localized.Format("{0} lines", LineCount.ToString(CultureInfo.CurrentCulture));

    /// <inheritdoc cref="Snippet.Tags"/>
    public IReadOnlyList<string> Tags { get; }

    /// <summary><see langword="true"/> when there are tags to show.</summary>
    public bool HasTags => Tags.Count > 0;

    /// <summary>Says whether <see cref="RunText"/> will confirm first.</summary>
    public bool RequiresConfirmation => Snippet.RequiresConfirmation;

    /// <summary>True when running skips the confirmation step.</summary>
    public bool RunsWithoutAsking => !Snippet.RequiresConfirmation;

    /// <summary>True when the command reaches for a known-destructive primitive. Advisory only — see <see cref="SnippetSafety"/>.</summary>
    public bool LooksDestructive => SnippetSafety.LooksDestructive(Snippet.Command);

    /// <summary>Pill text: "Destructive" for a destructive-looking command, otherwise "Asks first".</summary>
    public string DestructiveText => LooksDestructive ? Localized.Of("Destructive") : Localized.Of("Asks first");

    /// <summary>Run button label, saying plainly whether it will ask first.</summary>
    public string RunText => RequiresConfirmation ? Localized.Of("Confirm and run") : Localized.Of("Run in terminal");

    /// <summary>"Run 3 times" — how often this snippet has actually been sent.</summary>
    public string RunCountText => Snippet.RunCount == 1
        ? Localized.Of("Run once")
        : Localized.Format("Run {0} times", Snippet.RunCount.ToString("N0", CultureInfo.CurrentCulture));

    /// <summary>"Last run …" or "Never run" — the answer to "have I used this recently?".</summary>
    public string LastUsedText { get; }

    /// <summary>
    /// The run count and last-used time on one line, or just the last-used time before any run.
    /// </summary>
    public string FooterText => Snippet.RunCount == 0
        ? LastUsedText
        : RunCountText + " · " + LastUsedText;

    /// <summary>
    /// Name and kind for assistive technology, naming the snippet and whether it asks before running.
    /// </summary>
    public string AccessibleName => RequiresConfirmation
        ? Localized.Format("{0}, snippet, asks before running", Name)
        : Localized.Format("{0}, snippet", Name);

    /// <summary>Names what copying this snippet puts on the clipboard, for assistive technology.</summary>
    public string CopyName => Localized.Format("Copy {0}", Name);

    /// <summary>Names what running this snippet runs, distinct from <see cref="CopyName"/> on the same card.</summary>
    public string RunName => Localized.Format("Run {0} in a terminal", Name);

    /// <summary>Names what pasting this snippet pastes, distinct from running it.</summary>
    public string PasteName => Localized.Format("Paste {0} into the terminal", Name);

    /// <summary>Names the extra actions behind this card's collapsed actions button.</summary>
    public string MoreName => Localized.Format("More actions for {0}", Name);

    /// <summary>
    /// True when every term matches something on this card: its name, description, category,
    /// package, or any tag. Command text is searched too, so typing a program or a path still
    /// finds what you meant.
    /// </summary>
    public bool Matches(IReadOnlyList<string> terms)
    {
        // Terms are combined with AND, so an empty term list matches every card. Each term may
        // match a different field.
        foreach (string term in terms)
        {
            // A tag matches with or without a leading '#', so "#git" finds the tag "git". Null
            // fields such as Description, Category or PackageName simply don't match and never
            // throw.
            if (!Contains(Name, term) && !Contains(Description, term) &&
                !Contains(Category, term) && !Contains(PackageName, term) &&
                !Contains(Command, term) &&
                !Snippet.Tags.Any(tag => Contains(tag, term) || Contains("#" + tag, term)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Matching is a substring test in the current culture, ignoring case. A null text yields false
    /// rather than an exception.
    /// </summary>
    private static bool Contains(string? text, string term) =>
        text?.Contains(term, StringComparison.CurrentCultureIgnoreCase) == true;
}

/// <summary>Display and command option for moving one snippet to a package, or clearing its package.</summary>
/// <param name="PackageId">Package to assign, or <see langword="null"/> to clear the assignment.</param>
/// <param name="Name">Localized label shown in the move menu.</param>
public sealed record SnippetPackageChoice(Guid? PackageId, string Name)
{
    /// <summary>The localized target name used as display text.</summary>
    public override string ToString() => Name;
}
