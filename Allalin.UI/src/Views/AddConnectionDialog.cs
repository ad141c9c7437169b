using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// The wizard that adds a cloud connection: choose a provider, type a unique name, fill in
/// the provider's settings, and confirm. The view model prepares properties, and the view
/// shows them and forwards taps; all the validation lives in the view model.
/// </summary>
public partial class AddConnectionDialog : Window
{
    /// <summary>The width of each card in the provider grid; see <see cref="FitProviderCardColumns" />.</summary>
    internal const double ProviderCardWidth = 220;

    /// <summary>The widest the provider grid gets: three cards across.</summary>
    internal const int MostProviderCardColumns = 3;

    public AddConnectionDialog()
    {
        InitializeComponent();
        // The final true makes this handler run even when the list or a card has already marked
        // the event handled, so a double-tap still reaches it.
        ProviderList.AddHandler(InputElement.DoubleTappedEvent, OnProviderDoubleTapped, RoutingStrategies.Bubble, true);
        // Also runs for handled events, so Enter and Space reach this handler even if the list
        // claims them first.
        ProviderList.AddHandler(KeyDownEvent, OnProviderKeyDown, RoutingStrategies.Bubble, true);

        // Let the grid reflow as the list is resized.
        ProviderList.SizeChanged += (_, _) => FitProviderCardColumns();
        // Focuses a card only while the provider step is showing; any other step gets null.
        DialogKeyboard.FocusWhenOpened(this, () =>
            DataContext is AddConnectionViewModel { IsChoosingProvider: true } step
            ? DialogKeyboard.FirstItemOf(ProviderList, step.SelectedProvider)
            : null);
    }

    public static AddConnectionDialog For(AddConnectionViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        var dialog = new AddConnectionDialog
        {
            Title = AddConnectionViewModel.Title,
            DataContext = viewModel
        };
        dialog.ChooseProviderText.Text = AddConnectionViewModel.ChooseProviderPrompt;
        dialog.SavingText.Text = AddConnectionViewModel.SavingNotice;
        dialog.NameLabelText.Text = ConnectionName.Label;
        dialog.NameHintText.Text = ConnectionName.Hint;
        dialog.TestingText.Text = AddConnectionViewModel.TestingNotice;

        // The shared navigation controls make no language decisions; the dialog supplies the
        // words.
        dialog.BackButton.Content = AddConnectionViewModel.BackLabel;
        dialog.CancelButton.Content = AddConnectionViewModel.CancelLabel;
        dialog.NextButton.Content = AddConnectionViewModel.NextLabel;
        dialog.CreateButton.Content = AddConnectionViewModel.CreateLabel;
        dialog.TestButton.Content = AddConnectionViewModel.TestLabel;

        viewModel.Created += dialog.OnCreated;
        // Unhooking on close keeps the view model from holding on to a closed dialog, and stops
        // any save or test still running.
        dialog.Closed += (_, _) =>
        {
            viewModel.Created -= dialog.OnCreated;
            viewModel.CancelPendingWork();
        };
        return dialog;
    }

    /// <summary>
    /// Sizes the provider grid to the space it really has: as many cards as fit the current
    /// width, capped at <see cref="MostProviderCardColumns" />. Called again whenever the list
    /// is resized.
    /// </summary>
    void FitProviderCardColumns()
    {
        // Before the list has built its items panel, or with any other panel, there is nothing to
        // size.
        if (ProviderList.ItemsPanelRoot is not CardGrid grid)
            return;
        // The division truncates: a 500-wide list gives 2 columns (500/220 is about 2.27), one
        // under 220 wide gives 0 and is raised to 1, and a 900-wide list gives 4 and is capped at
        // 3.
        int columns = System.Math.Clamp(
            (int)(ProviderList.Bounds.Width / ProviderCardWidth),
            1,
            MostProviderCardColumns);
        // Resizes that keep the same count leave the grid untouched.
        if (grid.Columns != columns)
            grid.Columns = columns;
    }

    /// <summary>
    /// Double-tap on a provider card picks that provider and moves on. The view model's
    /// <see cref="AddConnectionViewModel.NextCommand" /> decides whether anything happens.
    /// </summary>
    void OnProviderDoubleTapped(object? sender, TappedEventArgs args)
    {
        var provider = ProviderUnder(args.Source as Visual);
        if (provider != null)
            Choose(provider, args);
    }

    /// <summary>
    /// Enter or Space on a card picks the card under the key press, or else the selected
    /// provider, and moves on.
    /// </summary>
    void OnProviderKeyDown(object? sender, KeyEventArgs args)
    {
        // Modified presses such as Shift+Enter are left alone.
        if (args.KeyModifiers != KeyModifiers.None ||
            args.Key is not (Key.Return or Key.Space)) return;
        var focused = ProviderUnder(args.Source as Visual);
        // A key press from outside any card falls back to the current selection.
        var provider = focused ?? (DataContext as AddConnectionViewModel)?.SelectedProvider;
        if (provider != null)
            Choose(provider, args);
    }

    /// <summary>
    /// Picks a provider through the view model's own next step and, when validation lets the
    /// wizard advance, claims the event so the same keypress cannot also press another
    /// button as the page advances.
    /// </summary>
    void Choose(ProviderOptionViewModel? provider, RoutedEventArgs args)
    {
        if (DataContext is not AddConnectionViewModel { IsChoosingProvider: true } viewModel)
            return;
        // The selection is set before CanExecute is checked, so the check sees the new choice.
        viewModel.SelectedProvider = provider;
        if (!viewModel.NextCommand.CanExecute(null))
            return;
        // The event is claimed only when the wizard really advances; otherwise the key or tap
        // keeps its normal effect.
        args.Handled = true;
        viewModel.NextCommand.Execute(null);
    }

    /// <summary>
    /// True is the dialog result for a created connection, and false for a cancelled one.
    /// </summary>
    void OnCreated(object? sender, System.EventArgs e) => Close(true);

    void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>
    /// Walks up from the element that was hit to the nearest card. Returns null for hits outside a
    /// card.
    /// </summary>
    static ProviderOptionViewModel? ProviderUnder(Visual? source) =>
        source?.GetSelfAndVisualAncestors()
            .OfType<ListBoxItem>().FirstOrDefault()?.DataContext as ProviderOptionViewModel;
}
