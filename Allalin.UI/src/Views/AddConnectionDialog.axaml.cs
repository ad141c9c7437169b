/*
 * Builds the Add a connection window in code rather than from markup. InitializeComponent sets the
 * window's properties, then fills a four-row grid with a header, two step panels, a status panel
 * and a footer, each made by its own builder. Nearly all shown state comes from bindings against
 * the DataContext, and the IsChoosingProvider and IsEnteringDetails flags decide which step, which
 * step styling and which buttons appear. Named gives controls their names and registers them in
 * one NameScope. That scope is attached and completed only after every builder has run, and the
 * private properties near the end find those controls again by name. Brushes come through
 * BindResource and icons through FindIcon.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Dialog hosting the two-step Add connection wizard: choosing a provider, then entering the
/// connection details. The step visuals and buttons bind to the underlying view-model.
/// </summary>
public partial class AddConnectionDialog : Window
{
    /// <summary>
    /// The provider step and the details step both sit in grid row 1, and only their IsVisible
    /// bindings tell them apart. The rows are header (0), step (1), status (2) and footer (3). Row
    /// 1 is star-sized, so the step gets whatever height of the 700 the three Auto rows leave. The
    /// scope is attached and completed only after all builders have run, because Named registers
    /// names into it during building, and a completed NameScope accepts no more registrations.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Title = "Add a connection";
        Width = 900;
        Height = 700;
        MinWidth = 640;
        MinHeight = 500;
        ShowInTaskbar = false;
        BindResource(this, TemplatedControl.BackgroundProperty, "AllalinDashboardBackgroundBrush");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto") };
        Content = root;

        root.Children.Add(BuildHeader(nameScope));
        root.Children.Add(BuildProviderStep(nameScope));
        root.Children.Add(BuildDetailsStep(nameScope));
        root.Children.Add(BuildStatusPanel(nameScope));
        root.Children.Add(BuildFooter(nameScope));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Puts the step indicator in the left column and the step caption plus Back in the right
    /// column. The empty star-sized middle column pushes those actions to the far edge.
    /// </summary>
    private Border BuildHeader(INameScope nameScope)
    {
        // A bottom-only border line separates the header from the step content below it.
        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(24, 12, 24, 12),
        };
        Grid.SetRow(header, 0);
        BindResource(header, Border.BackgroundProperty, "AllalinCardBackgroundBrush");
        BindResource(header, Border.BorderBrushProperty, "AllalinCardBorderBrush");

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        header.Child = layout;

        var steps = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(steps, 0);
        layout.Children.Add(steps);

        var firstDot = new Border();
        firstDot.Classes.Add("stepDot");
        // BindClass adds the class while its binding is true and removes it when false. The first
        // marker is therefore "current" while choosing a provider and "done" while entering
        // details, and the stepDot styles decide how each looks.
        firstDot.BindClass("current", new Binding("IsChoosingProvider"), null);
        firstDot.BindClass("done", new Binding("IsEnteringDetails"), null);
        // A Panel puts the number and the check icon in the same spot. They are bound to opposite
        // flags, so the number shows on step 1 and the check on step 2.
        var firstDotContent = new Panel();
        firstDot.Child = firstDotContent;

        var firstNumber = new TextBlock
        {
            Text = "1",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        firstNumber.Classes.Add("caption");
        firstNumber.Classes.Add("decorative");
        firstNumber.Bind(IsVisibleProperty, new Binding("IsChoosingProvider"));
        firstDotContent.Children.Add(firstNumber);

        // The icon geometry is looked up once here through FindIcon. If the key is missing, Data
        // is null and nothing is drawn.
        var checkIcon = new PathIcon { Width = 10, Height = 10, Data = FindIcon("ConnectionManagerCheckIcon") };
        checkIcon.Bind(IsVisibleProperty, new Binding("IsEnteringDetails"));
        firstDotContent.Children.Add(checkIcon);
        steps.Children.Add(firstDot);

        var firstLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // The label of the current step gets "h3" and the other step's label gets "muted". The
        // second label below uses the same pair with the flags swapped.
        firstLabel.BindClass("h3", new Binding("IsChoosingProvider"), null);
        firstLabel.BindClass("muted", new Binding("IsEnteringDetails"), null);
        firstLabel.Bind(TextBlock.TextProperty, new Binding("ChooseProviderStepText"));
        steps.Children.Add(firstLabel);

        var connector = new Border { Width = 40, Height = 1, VerticalAlignment = VerticalAlignment.Center };
        BindResource(connector, Border.BackgroundProperty, "AllalinCardBorderPointerOverBrush");
        steps.Children.Add(connector);

        // Only the "current" class is bound on the second marker, so this layout gives it no
        // "done" state. It also holds its number directly, with no check icon.
        var secondDot = new Border();
        secondDot.Classes.Add("stepDot");
        secondDot.BindClass("current", new Binding("IsEnteringDetails"), null);
        var secondNumber = new TextBlock
        {
            Text = "2",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        secondNumber.Classes.Add("caption");
        secondNumber.Classes.Add("decorative");
        secondDot.Child = secondNumber;
        steps.Children.Add(secondDot);

        var secondLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        secondLabel.BindClass("h3", new Binding("IsEnteringDetails"), null);
        secondLabel.BindClass("muted", new Binding("IsChoosingProvider"), null);
        secondLabel.Bind(TextBlock.TextProperty, new Binding("EnterDetailsStepText"));
        steps.Children.Add(secondLabel);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(actions, 2);
        layout.Children.Add(actions);

        var stepText = Named(nameScope, new TextBlock { VerticalAlignment = VerticalAlignment.Center }, "StepText");
        stepText.Classes.Add("caption");
        stepText.Classes.Add("muted");
        stepText.Bind(TextBlock.TextProperty, new Binding("StepLabel"));
        actions.Children.Add(stepText);

        // Back is visible only on the details step. Its content is not set here; the BackButton
        // property below reaches it by name.
        var backButton = Named(nameScope, new Button(), "BackButton");
        backButton.Classes.Add("outlined");
        backButton.Bind(IsVisibleProperty, new Binding("IsEnteringDetails"));
        backButton.Bind(Button.CommandProperty, new Binding("BackCommand"));
        actions.Children.Add(backButton);

        return header;
    }

    /// <summary>
    /// Row 0 holds the heading, intro and storage notice. Row 1 holds the filter box and category
    /// pills. Row 2 is star-sized and holds the provider cards with the no-match message in the
    /// same cell. The whole step shows only while IsChoosingProvider is true.
    /// </summary>
    private Grid BuildProviderStep(INameScope nameScope)
    {
        var providerStep = new Grid
        {
            Margin = new Thickness(24, 20, 24, 0),
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            RowSpacing = 14,
        };
        Grid.SetRow(providerStep, 1);
        providerStep.Bind(IsVisibleProperty, new Binding("IsChoosingProvider"));

        var intro = new StackPanel { Spacing = 4 };
        Grid.SetRow(intro, 0);
        providerStep.Children.Add(intro);

        var heading = new TextBlock();
        heading.Classes.Add("h1");
        // Heading level 1 lets screen-reader users jump to this title.
        AutomationProperties.SetHeadingLevel(heading, 1);
        heading.Bind(TextBlock.TextProperty, new Binding("ChooseProviderHeading"));
        intro.Children.Add(heading);

        // No binding is set on this text block; its text is reached through the ChooseProviderText
        // property by name.
        var chooseProviderText = Named(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "ChooseProviderText");
        chooseProviderText.Classes.Add("muted");
        intro.Children.Add(chooseProviderText);

        var storageNotice = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 2, 0, 0),
        };
        intro.Children.Add(storageNotice);

        var lockIcon = new PathIcon { Width = 12, Height = 12, Data = FindIcon("ConnectionManagerLockIcon") };
        BindResource(lockIcon, TemplatedControl.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        storageNotice.Children.Add(lockIcon);

        var storageNoticeText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        storageNoticeText.Classes.Add("caption");
        storageNoticeText.Classes.Add("muted");
        storageNoticeText.Bind(TextBlock.TextProperty, new Binding("CredentialsNoticeText"));
        // The notice is cut to one line with an ellipsis. The tooltip binds the same text, so the
        // full notice can still be read when it is cut.
        storageNoticeText.Bind(ToolTip.TipProperty, new Binding("CredentialsNoticeText"));
        storageNotice.Children.Add(storageNoticeText);

        var filterRow = Named(nameScope, new AdaptiveColumns
        {
            MinColumnWidth = 320,
            ColumnSpacing = 16,
            RowSpacing = 10,
        }, "ProviderFilterRow");
        Grid.SetRow(filterRow, 1);
        providerStep.Children.Add(filterRow);

        var filterBox = Named(nameScope, new TextBox { VerticalAlignment = VerticalAlignment.Center }, "ProviderFilterBox");
        AdaptiveColumns.SetColumnWidth(filterBox, 260);
        filterBox.Classes.Add("field");
        // TwoWay makes every edit in the box update ProviderFilter. The placeholder text also
        // serves as the automation name, since the box has no visible label of its own.
        filterBox.Bind(TextBox.TextProperty, new Binding("ProviderFilter") { Mode = BindingMode.TwoWay });
        filterBox.Bind(TextBox.PlaceholderTextProperty, new Binding("ProviderFilterPlaceholder"));
        filterBox.Bind(AutomationProperties.NameProperty, new Binding("ProviderFilterPlaceholder"));
        var searchIcon = new PathIcon
        {
            Width = 12,
            Height = 12,
            Margin = new Thickness(10, 0, 0, 0),
            Data = FindIcon("ConnectionManagerSearchIcon"),
        };
        BindResource(searchIcon, TemplatedControl.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        // InnerLeftContent places the search icon inside the text box, before the typed text.
        filterBox.InnerLeftContent = searchIcon;
        filterRow.Children.Add(filterBox);

        var categoryList = Named(nameScope, new ListBox { VerticalAlignment = VerticalAlignment.Center }, "ProviderCategoryList");
        categoryList.Classes.Add("pills");
        categoryList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ProviderCategories"));
        // TwoWay lets clicking a pill set SelectedProviderCategory, and lets a change to that
        // property move the highlighted pill.
        categoryList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedProviderCategory") { Mode = BindingMode.TwoWay });
        categoryList.Bind(AutomationProperties.NameProperty, new Binding("ProviderCategoriesName"));
        // With horizontal scrolling disabled, the items panel is measured against the list's
        // width. The wrapping pill panel then breaks onto new lines instead of growing one endless
        // row.
        ScrollViewer.SetHorizontalScrollBarVisibility(categoryList, ScrollBarVisibility.Disabled);
        // Each ListBoxItem container has its item as DataContext, so the DisplayName binding gives
        // each pill its own automation name.
        categoryList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(AutomationProperties.NameProperty, new Binding("DisplayName")),
            },
        });
        categoryList.ItemsPanel = CreateCategoryItemsPanel();
        categoryList.ItemTemplate = CreateCategoryItemTemplate();
        filterRow.Children.Add(categoryList);

        // A plain Panel stacks the card list and the no-match text in the same area rather than
        // placing them one after the other.
        var providerArea = new Panel();
        Grid.SetRow(providerArea, 2);
        providerStep.Children.Add(providerArea);

        var providerList = Named(nameScope, new ListBox(), "ProviderList");
        providerList.Classes.Add("cards");
        providerList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Providers"));
        providerList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedProvider") { Mode = BindingMode.TwoWay });
        providerList.Bind(AutomationProperties.NameProperty, new Binding("ProvidersListName"));
        ScrollViewer.SetHorizontalScrollBarVisibility(providerList, ScrollBarVisibility.Disabled);
        // A card that fails the filter is hidden through its container's IsVisible, bound to the
        // item's IsShown, rather than removed from the Providers collection. Description becomes
        // each card's automation help text.
        providerList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(AutomationProperties.NameProperty, new Binding("DisplayName")),
                new Setter(AutomationProperties.HelpTextProperty, new Binding("Description")),
                new Setter(IsVisibleProperty, new Binding("IsShown")),
            },
        });
        providerList.ItemsPanel = CreateProviderItemsPanel();
        providerList.ItemTemplate = CreateProviderItemTemplate();
        providerArea.Children.Add(providerList);

        var noMatchesText = Named(nameScope, new TextBlock { Margin = new Thickness(0, 12, 0, 12) }, "NoProviderMatchesText");
        noMatchesText.Classes.Add("muted");
        noMatchesText.Bind(TextBlock.TextProperty, new Binding("NoProviderMatchesText"));
        // Polite live setting announces the no-match message to screen readers without
        // interrupting what they are reading.
        AutomationProperties.SetLiveSetting(noMatchesText, AutomationLiveSetting.Polite);
        noMatchesText.Bind(IsVisibleProperty, new Binding("HasNoMatchingProvider"));
        providerArea.Children.Add(noMatchesText);

        return providerStep;
    }

    /// <summary>
    /// This step shares row 1 with the provider step and shows only while IsEnteringDetails is
    /// true. It scrolls vertically when the field list is long. Horizontal scrolling is off so
    /// wrapped text fits the width, and the content stops growing past 760 wide.
    /// </summary>
    private ScrollViewer BuildDetailsStep(INameScope nameScope)
    {
        var detailsStep = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Grid.SetRow(detailsStep, 1);
        detailsStep.Bind(IsVisibleProperty, new Binding("IsEnteringDetails"));

        var content = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 16),
            Spacing = 16,
            MaxWidth = 760,
        };
        detailsStep.Content = content;

        var summary = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        content.Children.Add(summary);

        var iconTile = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(10) };
        Grid.SetColumn(iconTile, 0);
        iconTile.Classes.Add("iconTile");
        var providerIcon = new PathIcon();
        // The converter turns the selected provider's type into an icon geometry. When
        // SelectedProvider is null the path cannot resolve, and FallbackValue null leaves the icon
        // empty.
        providerIcon.Bind(PathIcon.DataProperty, new Binding("SelectedProvider.ProviderType")
        {
            Converter = ProviderTypeIconConverter.Instance,
            FallbackValue = null,
        });
        iconTile.Child = providerIcon;
        summary.Children.Add(iconTile);

        var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titles, 1);
        summary.Children.Add(titles);

        var providerName = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        providerName.Classes.Add("h1");
        AutomationProperties.SetHeadingLevel(providerName, 1);
        // As with the icon, a null SelectedProvider leaves the title empty through FallbackValue.
        providerName.Bind(TextBlock.TextProperty, new Binding("SelectedProvider.DisplayName") { FallbackValue = null });
        titles.Children.Add(providerName);

        var providerDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        providerDescription.Classes.Add("muted");
        providerDescription.Bind(TextBlock.TextProperty, new Binding("SelectedProvider.Description"));
        titles.Children.Add(providerDescription);

        var card = new Border { Padding = new Thickness(20, 20, 8, 6) };
        card.Classes.Add("card");
        content.Children.Add(card);

        var cardContent = new StackPanel { Spacing = 0 };
        card.Child = cardContent;

        var namePanel = Named(nameScope, new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 14),
        }, "NamePanel");
        // The "!" prefix negates the bound value, so the name panel is hidden for providers where
        // UsesBuiltInSignIn is true.
        namePanel.Bind(IsVisibleProperty, new Binding("!UsesBuiltInSignIn"));
        cardContent.Children.Add(namePanel);

        var nameLabelText = Named(nameScope, new TextBlock(), "NameLabelText");
        namePanel.Children.Add(nameLabelText);

        var nameBox = Named(nameScope, new TextBox(), "NameBox");
        nameBox.Classes.Add("field");
        nameBox.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
        // LabeledBy makes assistive technology read the label text as the box's name. The help
        // text is read once from ConnectionName.Hint here, not bound, so later changes to it are
        // not picked up.
        AutomationProperties.SetLabeledBy(nameBox, nameLabelText);
        AutomationProperties.SetHelpText(nameBox, ConnectionName.Hint);
        nameBox.Bind(TextBox.PlaceholderTextProperty, new Binding("NamePlaceholder"));
        namePanel.Children.Add(nameBox);

        // The hint has no binding here; it is reached through the NameHintText property by name.
        var nameHintText = Named(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "NameHintText");
        nameHintText.Classes.Add("caption");
        nameHintText.Classes.Add("muted");
        namePanel.Children.Add(nameHintText);

        var nameErrorText = Named(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "NameErrorText");
        nameErrorText.Classes.Add("caption");
        nameErrorText.Bind(TextBlock.TextProperty, new Binding("NameError"));
        // An assertive live setting announces name errors at once. Visibility follows
        // HasNameError, not whether NameError holds any text.
        AutomationProperties.SetLiveSetting(nameErrorText, AutomationLiveSetting.Assertive);
        nameErrorText.Bind(IsVisibleProperty, new Binding("HasNameError"));
        BindResource(nameErrorText, TextBlock.ForegroundProperty, "SystemControlErrorTextForegroundBrush");
        namePanel.Children.Add(nameErrorText);

        var signInNotice = new Border { Margin = new Thickness(0, 0, 12, 14) };
        signInNotice.Classes.Add("inset");
        // The notice has its own flag, ShowsBuiltInSignInNotice, and is not tied to
        // UsesBuiltInSignIn, which hides the name panel.
        signInNotice.Bind(IsVisibleProperty, new Binding("ShowsBuiltInSignInNotice"));
        var signInNoticeText = Named(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "BuiltInSignInNoticeText");
        signInNoticeText.Bind(TextBlock.TextProperty, new Binding("BuiltInSignInNotice"));
        signInNotice.Child = signInNoticeText;
        cardContent.Children.Add(signInNotice);

        var fieldList = Named(nameScope, new ItemsControl(), "FieldList");
        // One entry per provider field, each laid out by BuildConnectionField. An empty Fields
        // collection simply renders nothing.
        fieldList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Fields"));
        fieldList.Bind(AutomationProperties.NameProperty, new Binding("FieldListName"));
        // The template matches ConnectionFieldViewModel items. It ignores its arguments and calls
        // BuildConnectionField once per item. The returned controls bind against that field
        // view-model, which is their DataContext.
        fieldList.ItemTemplate = new FuncDataTemplate<ConnectionFieldViewModel>((_, _) => BuildConnectionField());
        cardContent.Children.Add(fieldList);

        var mountPanel = Named(nameScope, new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 14),
        }, "MountAsDrivePanel");
        // The mount option appears only for connections where OffersMountAsDrive is true.
        mountPanel.Bind(IsVisibleProperty, new Binding("OffersMountAsDrive"));
        cardContent.Children.Add(mountPanel);

        var mountBox = Named(nameScope, new CheckBox(), "MountAsDriveBox");
        // TwoWay keeps MountAsDrive in step with the check box. The automation name and help text
        // reuse the visible label and hint strings, so what is spoken matches what is shown.
        mountBox.Bind(ToggleButton.IsCheckedProperty, new Binding("MountAsDrive") { Mode = BindingMode.TwoWay });
        mountBox.Bind(ContentControl.ContentProperty, new Binding("MountAsDriveLabel"));
        mountBox.Bind(AutomationProperties.NameProperty, new Binding("MountAsDriveLabel"));
        mountBox.Bind(AutomationProperties.HelpTextProperty, new Binding("MountAsDriveHint"));
        mountPanel.Children.Add(mountBox);

        var mountHintText = Named(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "MountAsDriveHintText");
        mountHintText.Classes.Add("caption");
        mountHintText.Classes.Add("muted");
        mountHintText.Bind(TextBlock.TextProperty, new Binding("MountAsDriveHint"));
        mountPanel.Children.Add(mountHintText);

        return detailsStep;
    }

    /// <summary>
    /// Sits in the Auto row 2. It takes only the height of whichever messages are visible, plus its
    /// 8-pixel top margin, and is capped at 760 wide to line up with the details content.
    /// </summary>
    private StackPanel BuildStatusPanel(INameScope nameScope)
    {
        var status = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(24, 8, 24, 0),
            MaxWidth = 760,
        };
        Grid.SetRow(status, 2);

        var failureText = Named(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "FailureText");
        failureText.Bind(TextBlock.TextProperty, new Binding("FailureMessage"));
        AutomationProperties.SetLiveSetting(failureText, AutomationLiveSetting.Assertive);
        BindResource(failureText, TextBlock.ForegroundProperty, "SystemControlErrorTextForegroundBrush");
        // IsNotNull shows the failure for any non-null FailureMessage, an empty string included.
        // SignInStatus below uses IsNotNullOrEmpty instead, so an empty sign-in status stays
        // hidden.
        failureText.Bind(IsVisibleProperty, new Binding("FailureMessage") { Converter = ObjectConverters.IsNotNull });
        status.Children.Add(failureText);

        // Three blocks show the same TestMessage, and the ShowsTestSuccess, ShowsTestFailure and
        // ShowsTestNotice flags pick which one appears. Success uses the accent brush with a
        // polite announcement. Refusal uses the error brush with an assertive one. Notice uses the
        // medium brush, politely.
        var testSuccessText = Named(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "TestSuccessText");
        testSuccessText.Bind(TextBlock.TextProperty, new Binding("TestMessage"));
        AutomationProperties.SetLiveSetting(testSuccessText, AutomationLiveSetting.Polite);
        BindResource(testSuccessText, TextBlock.ForegroundProperty, "SystemControlForegroundAccentBrush");
        testSuccessText.Bind(IsVisibleProperty, new Binding("ShowsTestSuccess"));
        status.Children.Add(testSuccessText);

        var testRefusalText = Named(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "TestRefusalText");
        testRefusalText.Bind(TextBlock.TextProperty, new Binding("TestMessage"));
        AutomationProperties.SetLiveSetting(testRefusalText, AutomationLiveSetting.Assertive);
        BindResource(testRefusalText, TextBlock.ForegroundProperty, "SystemControlErrorTextForegroundBrush");
        testRefusalText.Bind(IsVisibleProperty, new Binding("ShowsTestFailure"));
        status.Children.Add(testRefusalText);

        var testNoticeText = Named(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "TestNoticeText");
        testNoticeText.Bind(TextBlock.TextProperty, new Binding("TestMessage"));
        AutomationProperties.SetLiveSetting(testNoticeText, AutomationLiveSetting.Polite);
        BindResource(testNoticeText, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        testNoticeText.Bind(IsVisibleProperty, new Binding("ShowsTestNotice"));
        status.Children.Add(testNoticeText);

        // No text is bound here; the block is reached through the TestingText property. It shows
        // while IsTesting is true.
        var testingText = Named(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "TestingText");
        testingText.Classes.Add("caption");
        AutomationProperties.SetLiveSetting(testingText, AutomationLiveSetting.Polite);
        testingText.Bind(IsVisibleProperty, new Binding("IsTesting"));
        status.Children.Add(testingText);

        var signInStatusText = Named(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "SignInStatusText");
        signInStatusText.Bind(TextBlock.TextProperty, new Binding("SignInStatus"));
        AutomationProperties.SetLiveSetting(signInStatusText, AutomationLiveSetting.Polite);
        BindResource(signInStatusText, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        signInStatusText.Bind(IsVisibleProperty, new Binding("SignInStatus") { Converter = StringConverters.IsNotNullOrEmpty });
        status.Children.Add(signInStatusText);

        // Like TestingText, its text comes through the SavingText property by name, and it shows
        // while IsSaving is true.
        var savingText = Named(nameScope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "SavingText");
        savingText.Classes.Add("caption");
        AutomationProperties.SetLiveSetting(savingText, AutomationLiveSetting.Polite);
        savingText.Bind(IsVisibleProperty, new Binding("IsSaving"));
        status.Children.Add(savingText);

        return status;
    }

    /// <summary>
    /// The top border and 12-pixel margin set the footer off from the status row. The Auto column
    /// on the left holds Sign in and Test. The star column holds the right-aligned selection
    /// caption, Cancel, and Next or Create.
    /// </summary>
    private Border BuildFooter(INameScope nameScope)
    {
        var footer = new Border
        {
            Margin = new Thickness(0, 12, 0, 0),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 12, 24, 12),
        };
        Grid.SetRow(footer, 3);
        BindResource(footer, Border.BackgroundProperty, "AllalinCardBackgroundBrush");
        BindResource(footer, Border.BorderBrushProperty, "AllalinCardBorderBrush");

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        footer.Child = layout;

        var leftActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(leftActions, 0);
        layout.Children.Add(leftActions);

        var signInButton = Named(nameScope, new Button(), "SignInButton");
        signInButton.Classes.Add("outlined");
        // This binding ties sign-in visibility only to HasBuiltInOAuthClient, not to either step
        // flag.
        signInButton.Bind(IsVisibleProperty, new Binding("HasBuiltInOAuthClient"));
        signInButton.Bind(ContentControl.ContentProperty, new Binding("SignInLabel"));
        signInButton.Bind(AutomationProperties.NameProperty, new Binding("SignInLabel"));
        signInButton.Bind(Button.CommandProperty, new Binding("SignInCommand"));
        leftActions.Children.Add(signInButton);

        var testButton = Named(nameScope, new Button(), "TestButton");
        testButton.Classes.Add("outlined");
        // Test is bound only to the details step. Its content is reached through the TestButton
        // property.
        testButton.Bind(IsVisibleProperty, new Binding("IsEnteringDetails"));
        testButton.Bind(Button.CommandProperty, new Binding("TestConnectionCommand"));
        leftActions.Children.Add(testButton);

        var rightActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(rightActions, 1);
        layout.Children.Add(rightActions);

        var selectedProviderText = Named(nameScope, new TextBlock
        {
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, "SelectedProviderText");
        selectedProviderText.Classes.Add("caption");
        selectedProviderText.Classes.Add("muted");
        selectedProviderText.Bind(TextBlock.TextProperty, new Binding("SelectedProviderText"));
        selectedProviderText.Bind(IsVisibleProperty, new Binding("IsChoosingProvider"));
        rightActions.Children.Add(selectedProviderText);

        // IsCancel makes the Escape key click this button, so Escape and clicking both reach
        // OnCancel.
        var cancelButton = Named(nameScope, new Button
        {
            Padding = new Thickness(12, 6, 12, 6),
            IsCancel = true,
        }, "CancelButton");
        cancelButton.Classes.Add("quiet");
        // Cancel is wired to the window's OnCancel handler rather than to a view-model command.
        cancelButton.Click += OnCancel;
        rightActions.Children.Add(cancelButton);

        // Next and Create sit in the same slot with visibility bound to opposite step flags, so
        // one accent action follows the other as the step changes.
        var nextButton = Named(nameScope, new Button(), "NextButton");
        nextButton.Classes.Add("accent");
        nextButton.Bind(IsVisibleProperty, new Binding("IsChoosingProvider"));
        nextButton.Bind(Button.CommandProperty, new Binding("NextCommand"));
        rightActions.Children.Add(nextButton);

        var createButton = Named(nameScope, new Button(), "CreateButton");
        createButton.Classes.Add("accent");
        createButton.Bind(IsVisibleProperty, new Binding("IsEnteringDetails"));
        createButton.Bind(Button.CommandProperty, new Binding("CreateCommand"));
        rightActions.Children.Add(createButton);

        return footer;
    }

    /// <summary>
    /// Sets the element's Name and registers it under that same string, then returns it with its
    /// own type so the builder can keep configuring it. It must run before InitializeComponent
    /// completes the scope.
    /// </summary>
    private static T Named<T>(INameScope nameScope, T element, string name) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Binding to the resource observable, rather than reading the resource once, lets the brush
    /// update whenever the resource under that key changes, for example on a theme switch.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    // The controls the behaviour in AddConnectionDialog.cs reaches by name, registered by the builders above.
    private ListBox ProviderList => this.FindControl<ListBox>(nameof(ProviderList))!;
    /// <summary>
    /// Like ProviderList, each property runs FindControl on every access. The nameof string must
    /// match the name passed to Named, or FindControl returns null; the "!" hides that null until
    /// it is dereferenced.
    /// </summary>
    private TextBlock ChooseProviderText => this.FindControl<TextBlock>(nameof(ChooseProviderText))!;
    private TextBlock SavingText => this.FindControl<TextBlock>(nameof(SavingText))!;
    private TextBlock NameLabelText => this.FindControl<TextBlock>(nameof(NameLabelText))!;
    private TextBlock NameHintText => this.FindControl<TextBlock>(nameof(NameHintText))!;
    private TextBlock TestingText => this.FindControl<TextBlock>(nameof(TestingText))!;
    private Button BackButton => this.FindControl<Button>(nameof(BackButton))!;
    private Button CancelButton => this.FindControl<Button>(nameof(CancelButton))!;
    private Button NextButton => this.FindControl<Button>(nameof(NextButton))!;
    private Button CreateButton => this.FindControl<Button>(nameof(CreateButton))!;
    private Button TestButton => this.FindControl<Button>(nameof(TestButton))!;

    /// <summary>The category pills wrap onto as many lines as they need.</summary>
    private static ITemplate<Panel?> CreateCategoryItemsPanel() =>
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 });

    /// <summary>One pill: the category and how many providers it holds.</summary>
    private static IDataTemplate CreateCategoryItemTemplate() =>
        new FuncDataTemplate<ProviderCategoryFilterViewModel>((_, _) =>
        {
            // The build lambda ignores its arguments and gets the category item through
            // DataContext. The nameof paths keep the Label and CountText bindings in step with the
            // property names.
            var pill = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding(nameof(ProviderCategoryFilterViewModel.Label)));
            var count = new TextBlock();
            count.Classes.Add("muted");
            count.Bind(TextBlock.TextProperty, new Binding(nameof(ProviderCategoryFilterViewModel.CountText)));
            pill.Children.Add(label);
            pill.Children.Add(count);
            return pill;
        });

    /// <summary>The provider cards sit in a grid that FitProviderCardColumns sizes to the width it has.</summary>
    private static ITemplate<Panel?> CreateProviderItemsPanel() =>
        new FuncTemplate<Panel?>(() => new CardGrid { Columns = MostProviderCardColumns });

    /// <summary>One card: the provider's name, its category and what it is.</summary>
    private static IDataTemplate CreateProviderItemTemplate() =>
        new FuncDataTemplate<ProviderOptionViewModel>((_, _) =>
        {
            // The 4-pixel margin on every side spaces neighbouring cards. The name is semibold,
            // the category uses the caption style, and the description wraps within the card's
            // width.
            var card = new StackPanel { Spacing = 4, Margin = new Thickness(4) };
            var name = new TextBlock { FontWeight = FontWeight.SemiBold };
            name.Bind(TextBlock.TextProperty, new Binding(nameof(ProviderOptionViewModel.DisplayName)));
            var category = new TextBlock();
            category.Classes.Add("caption");
            category.Bind(TextBlock.TextProperty, new Binding(nameof(ProviderOptionViewModel.CategoryLabel)));
            var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
            description.Classes.Add("muted");
            description.Bind(TextBlock.TextProperty, new Binding(nameof(ProviderOptionViewModel.Description)));
            card.Children.Add(name);
            card.Children.Add(category);
            card.Children.Add(description);
            return card;
        });

    /// <summary>
    /// The lookup runs once at the call. The result is null when the key is missing or the resource
    /// is not a Geometry, and unlike BindResource it does not follow later resource changes.
    /// </summary>
    private Geometry? FindIcon(string key) => this.FindResource(key) as Geometry;
}
