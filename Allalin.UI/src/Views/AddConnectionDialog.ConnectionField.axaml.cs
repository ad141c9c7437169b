/*
 * Builds, in code, the control tree for one connection field, with every binding resolved against
 * the field object inherited as DataContext. A label sits above three alternative inputs: a plain
 * text box with an optional browse button, a masked secret box with a reveal toggle, and a combo
 * box. Each input is shown only while its matching entry flag is true. A hint caption and an error
 * caption follow. The plain and secret boxes both bind two-way to the same Value, so whichever one
 * is visible edits one shared value.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class AddConnectionDialog : Window
{
    /// <summary>
    /// Each call returns a fresh panel with its own controls and its own name scope, so no state is
    /// shared between fields built by separate calls.
    /// </summary>
    private static Control BuildConnectionField()
    {
        var panel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 14)
        };
        // Giving each panel its own name scope lets every field register the same toggle name
        // without clashing with other fields in the same window.
        var nameScope = new NameScope();
        NameScope.SetNameScope(panel, nameScope);
        panel.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        panel.Children.Add(label);

        // Plain text input with optional browse button
        var inputRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        inputRow.Bind(Visual.IsVisibleProperty, new Binding("IsPlainEntry"));
        panel.Children.Add(inputRow);

        var valueBox = new TextBox();
        Grid.SetColumn(valueBox, 0);
        valueBox.Classes.Add("field");
        valueBox.Classes.Add("mono");
        // BindClass adds the invalid style class while HasError is true and removes it when
        // HasError is false, which switches the box's error styling on and off.
        valueBox.BindClass("invalid", new Binding("HasError"), null);
        valueBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        valueBox.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        valueBox.Bind(AutomationProperties.HelpTextProperty, new Binding("Hint"));
        inputRow.Children.Add(valueBox);

        var browseButton = new Button();
        Grid.SetColumn(browseButton, 1);
        browseButton.Classes.Add("browseFile");
        browseButton.Classes.Add("outlined");
        browseButton.Bind(ContentControl.ContentProperty, new Binding("BrowseLabel"));
        browseButton.Bind(Button.CommandProperty, new Binding("BrowseCommand"));
        browseButton.Bind(AutomationProperties.NameProperty, new Binding("BrowseName"));
        browseButton.Bind(ToolTip.TipProperty, new Binding("BrowseTitle"));
        // The button sits in the Auto column, so when CanBrowse hides it, the text box's star
        // column takes the whole row.
        browseButton.Bind(Visual.IsVisibleProperty, new Binding("CanBrowse"));
        inputRow.Children.Add(browseButton);

        // Secret input with reveal toggle
        var revealToggle = new ToggleButton
        {
            Name = "RevealSecretToggle",
            Margin = new Thickness(0, 0, 4, 0)
        };
        nameScope.Register("RevealSecretToggle", revealToggle);
        revealToggle.Classes.Add("quiet");
        AutomationProperties.SetName(revealToggle, AddConnectionViewModel.RevealSecretText);
        ToolTip.SetTip(revealToggle, AddConnectionViewModel.RevealSecretText);

        var eyeIcon = new PathIcon
        {
            Width = 14,
            Height = 14
        };
        // Resource observables are used instead of one-time lookups, so the icon geometry and
        // brush follow resource or theme changes after the control is attached.
        eyeIcon.Bind(PathIcon.DataProperty, eyeIcon.GetResourceObservable("ConnectionManagerEyeIcon"));
        eyeIcon.Bind(TemplatedControl.ForegroundProperty, eyeIcon.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));
        revealToggle.Content = eyeIcon;

        var secretBox = new TextBox();
        secretBox.Classes.Add("field");
        secretBox.Classes.Add("mono");
        secretBox.BindClass("invalid", new Binding("HasError"), null);
        secretBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        secretBox.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        secretBox.Bind(AutomationProperties.HelpTextProperty, new Binding("Hint"));
        secretBox.PasswordChar = '*';
        // RevealPassword follows the toggle directly through Source, so revealing the secret stays
        // purely view state and never passes through the field object.
        secretBox.Bind(TextBox.RevealPasswordProperty, new Binding("IsChecked") { Source = revealToggle });
        secretBox.Bind(Visual.IsVisibleProperty, new Binding("IsSecretEntry"));
        // The toggle is placed inside the secret box's right edge, so it appears and disappears
        // together with that box.
        secretBox.InnerRightContent = revealToggle;
        panel.Children.Add(secretBox);

        // Choice input
        var choiceBox = new ComboBox();
        choiceBox.Classes.Add("field");
        choiceBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        // The binding is two-way, so a pick made here writes back to SelectedChoice, and a change
        // to SelectedChoice moves the selection.
        choiceBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedChoice") { Mode = BindingMode.TwoWay });
        choiceBox.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        choiceBox.Bind(AutomationProperties.HelpTextProperty, new Binding("Hint"));
        choiceBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        choiceBox.Bind(Visual.IsVisibleProperty, new Binding("IsChoiceEntry"));
        panel.Children.Add(choiceBox);

        var helpText = new TextBlock();
        helpText.Classes.Add("caption");
        helpText.Classes.Add("muted");
        helpText.Bind(TextBlock.TextProperty, new Binding("Hint"));
        helpText.TextWrapping = TextWrapping.Wrap;
        helpText.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        panel.Children.Add(helpText);

        var errorText = new TextBlock();
        errorText.Classes.Add("caption");
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        // The assertive live setting asks screen readers to announce each new error message right
        // away instead of waiting.
        AutomationProperties.SetLiveSetting(errorText, AutomationLiveSetting.Assertive);
        errorText.TextWrapping = TextWrapping.Wrap;
        errorText.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        errorText.Bind(TextBlock.ForegroundProperty, errorText.GetResourceObservable("SystemControlErrorTextForegroundBrush"));
        panel.Children.Add(errorText);

        return panel;
    }
}
