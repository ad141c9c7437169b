using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Allalin.UI.Localization;

namespace Allalin.UI.Views;

/// <summary>
/// The one question Allalin asks before it finishes closing: what to do with whatever was
/// still transferring. Resuming picks up where each one stopped, wherever the storage can
/// say where it stopped; Cancel ends them for good.
/// </summary>
public partial class InterruptedTransfersDialog : Window
{
    /// <summary>How many names are listed out before the rest are summarised as a count.</summary>
    public const int MostNamesListed = 5;

    public InterruptedTransfersDialog()
    {
        InitializeComponent();
        // Focus goes to Resume once the window opens, so keyboard users start on the suggested
        // answer.
        DialogKeyboard.FocusWhenOpened(this, () => ResumeButton);

        // Title and heading share one localized string, so the window caption and the heading
        // always match.
        Title = Question;
        QuestionText.Text = Question;
        ResumeButton.Content = ResumeLabel;
        CancelButton.Content = CancelLabel;
        DetailText.Text = Detail;
        AutomationProperties.SetName(NamesList, ListName);

        KeyDown += OnKeyDown;
    }

    public static string Question => Localized.Of("Resume interrupted transfers?");
    public static string ResumeLabel => Localized.Of("Resume");
    public static string CancelLabel => Localized.Of("Cancel");
    public static string ListName => Localized.Of("Interrupted transfers");

    public static string Detail => Localized.Of(
        "Resume carries each one on from where it stopped wherever the storage allows, and starts the rest again from the beginning. " +
        "Cancel stops them for good; they stay in the Transfer Queue's history.");

    /// <summary>The decision the window closed on; <see cref="InterruptedTransfersDecision.Undecided"/> until an answer is given.</summary>
    public InterruptedTransfersDecision Decision { get; private set; }

    /// <summary>Builds the singular or plural form of the heading, rather than making one say both.</summary>
    public static string CountTextFor(int count) =>
        count == 1
            ? Localized.Of("Allalin closed while 1 transfer was still unfinished.")
            : Localized.Format("Allalin closed while {0} transfers were still unfinished.", count);

    /// <summary>
    /// The names to list, with anything past <see cref="MostNamesListed"/> folded into one
    /// that says how many more there are - the count is already in the heading, so listing
    /// the rest as well would only say them twice.
    /// </summary>
    public static IReadOnlyList<string> NamesFor(InterruptedTransfers interrupted)
    {
        // The list is materialised once so the names are counted and sliced from a single pass
        // over All.
        var all = interrupted.All.Select(transfer => transfer.Name).ToList();
        // Five or fewer names come back as they are, with no "more" entry.
        if (all.Count <= MostNamesListed)
            return all;

        // For example, 8 transfers give the first 5 names here, and the next line adds "and 3
        // more", making 6 entries.
        var names = new List<string>(all.GetRange(0, MostNamesListed));
        names.Add(Localized.Format("and {0} more", all.Count - MostNamesListed));
        return names;
    }

    /// <summary>Builds the dialog for whatever is waiting, without anything having to be shown modally yet.</summary>
    public static InterruptedTransfersDialog For(InterruptedTransfers interrupted)
    {
        var dialog = new InterruptedTransfersDialog();
        // The heading count comes from interrupted.Count, not from the name list, which can end in
        // a "more" entry.
        dialog.CountText.Text = CountTextFor(interrupted.Count);
        dialog.NamesList.ItemsSource = NamesFor(interrupted);
        return dialog;
    }

    private void Answer(InterruptedTransfersDecision decision)
    {
        // Decision is set before Close so it is already readable when the close result is handled.
        Decision = decision;
        Close(decision);
    }

    private void OnResume(object? sender, RoutedEventArgs args) => Answer(InterruptedTransfersDecision.Resume);
    private void OnCancel(object? sender, RoutedEventArgs args) => Answer(InterruptedTransfersDecision.Cancel);

    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        // Every key except Enter and Escape passes through untouched.
        if (args.Key != Key.Enter && args.Key != Key.Escape)
            return;

        // Stopped from reaching whatever asked the question. Enter picks the suggested answer,
        // Resume; Escape dismisses the dialog undecided.
        args.Handled = true;
        // Escape closes with Undecided, so its result can never be mistaken for Resume or Cancel.
        Answer(args.Key == Key.Enter ? InterruptedTransfersDecision.Resume : InterruptedTransfersDecision.Undecided);
    }
}
