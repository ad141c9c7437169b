/*
 * Runs the settings dialog: a navigation list drives which settings page is current, and keyboard
 * shortcuts move between pages, cancel or save. The list selection and the view model's Current
 * property mirror each other in both directions. A reference check stops that mirroring from
 * looping. The window closes with true after a save and with false on Back or Escape. A static
 * template builds device rows in code.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core.Abstractions;
using Allalin.UI.Abstractions;
using Allalin.UI.Controls;
using Allalin.UI.Localization;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Settings dialog window owning the settings categories, navigation logic,
/// save/back buttons, and keyboard accelerators. The Look section and its
/// controls live in <see cref="Controls.LookSettingsPanel"/>.
/// </summary>
[TrackSample(nameof(SettingsWindow))]
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        WireNavigationList();
    }

    /// <summary>
    /// Row shown for each device: its name on the left and an accent action
    /// button on the right, disabled while the devices page is busy.
    /// </summary>
    internal static IDataTemplate DeviceRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildDeviceRow());

    /// <summary>
    /// Each row is a bordered two-column grid. The name fills the star column, and the action
    /// button sits in the Auto column. All values come from bindings on the row's DataContext.
    /// </summary>
    private static Control BuildDeviceRow()
    {
        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // The tooltip shows the full name when trimming cuts it off.
        title.Bind(ToolTip.TipProperty, new Binding("DisplayName"));

        var action = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(action, 1);
        action.Classes.Add("accent");
        action.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
        action.Bind(Button.CommandProperty, new Binding("ActionCommand"));
        // Looks up the nearest ItemsControl ancestor and reads IsBusy from its DataContext, not
        // the row's. The value is negated, so the button is disabled while busy.
        action.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsBusy")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            Converter = BoolConverters.Not
        });
        action.Bind(AutomationProperties.NameProperty, new Binding("ActionAutomationName"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        // Gives screen readers the device name for the whole row.
        grid.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
        grid.Children.Add(title);
        grid.Children.Add(action);

        var border = new Border
        {
            Padding = new Thickness(18, 10, 18, 10),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid
        };
        // A resource observable keeps the border brush in step if the resource changes later, for
        // example on a theme switch.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("AllalinCardBorderBrush"));
        return border;
    }

    /// <summary>
    /// Sets the initial selection, then pushes every later change of Current back into the list.
    /// </summary>
    private void WireNavigationList()
    {
        NavListBox.ItemsSource = Settings.NavGroups;
        NavListBox.SelectedItem = Settings.Current;
        Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.Current))
                NavListBox.SelectedItem = Settings.Current;
        };
    }

    private void Back_Click(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>
    /// Closes with true only after the save command's task completes.
    /// </summary>
    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        await Settings.SaveCommand.ExecuteAsync(null);
        Close(true);
    }

    private void NavListBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Programmatic changes of Current reselect the same object here. The reference check skips
        // those, so the event fires only for user-driven jumps.
        if (NavListBox.SelectedItem is SettingsViewModel vm && !ReferenceEquals(vm, Settings.Current))
        {
            AutomationEvents.Emit("search_jump", vm.Title);
            Settings.Current = vm;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The modifiers must be exactly Control; Ctrl+Shift+Arrow falls through to the base
        // handler.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key is Key.Left or Key.Right)
        {
            NavigateToGroup(forward: e.Key == Key.Right);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            Close(false);
            e.Handled = true;
            return;
        }

        // Any modifier set that contains Alt or Control triggers a save, so Ctrl+Shift+Enter also
        // saves.
        if (e.Key == Key.Enter && (e.KeyModifiers & (KeyModifiers.Alt | KeyModifiers.Control)) != 0)
        {
            // The save is not awaited here; the key is marked handled at once.
            Save_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    private void NavigateToGroup(bool forward)
    {
        // Cycles through VisibleControls, not through the list's NavGroups.
        var controls = Settings.VisibleControls.ToList();
        if (controls.Count == 0) return;
        var idx = Settings.Current is null ? -1 : controls.IndexOf(Settings.Current);
        // Adding Count keeps the index non-negative before the modulo. With 3 items at index 0,
        // backward gives (0-1+3)%3 = 2, the last item. Forward from index 2 gives (2+1+3)%3 = 0.
        var next = forward
            ? controls[(idx + 1 + controls.Count) % controls.Count]
            : controls[(idx - 1 + controls.Count) % controls.Count];
        Settings.Current = next;
    }
}
