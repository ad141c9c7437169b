namespace Allalin.UI.ViewModels;

/// <summary>
/// One widget offered by the Dashboard's walkthrough, a tick box rather than a widget on the dashboard.
/// </summary>
public sealed class DashboardWidgetChoiceViewModel : ViewModelBase
{
    private bool _isSelected;
    private bool _isRecommended;

    /// <summary>Creates a choice for the given widget.</summary>
    /// <param name="definition">The widget on offer.</param>
    /// <param name="isOnDashboard">Whether it is already on the Dashboard, and so already ticked.</param>
    /// <param name="isRecommended">Whether it is one the walkthrough suggests.</param>
    public DashboardWidgetChoiceViewModel(
        DashboardWidgetDefinition definition,
        bool isOnDashboard,
        bool isRecommended)
    {
        ArgumentNullException.ThrowIfNull(definition);
        Definition = definition;
        // Fixed when the walkthrough opens; later ticks do not change it, so WillBeRemoved
        // compares against the Dashboard as it was then.
        IsOnDashboard = isOnDashboard;

        // Opens matching the Dashboard, as the walkthrough promises: whatever is on shows ticked.
        _isSelected = isOnDashboard;
        _isRecommended = isRecommended;
    }

    /// <summary>Highlight on a recommended choice.</summary>
    public static string RecommendedText => Allalin.UI.Localization.Localized.Of("Recommended");

    /// <summary>Highlight on a choice already on the dashboard, when the user keeps the default.</summary>
    public static string AddedText => Allalin.UI.Localization.Localized.Of("Added");

    /// <summary>Highlight on a choice already on the dashboard, when the user unticks it.</summary>
    public static string WillBeRemovedText => Allalin.UI.Localization.Localized.Of("Will be removed");

    /// <summary>The widget's definition.</summary>
    public DashboardWidgetDefinition Definition { get; }

    /// <summary>Stable identifier for the widget.</summary>
    public string Id => Definition.Id;

    /// <summary>Icon glyph shown for the widget.</summary>
    public string IconKey => Definition.IconKey;

    /// <summary>Display title for the widget.</summary>
    public string Title => Definition.Title;

    /// <summary>Short summary explaining the widget.</summary>
    public string Description => Definition.Description;

    /// <summary>Whether the widget is on the Dashboard right now.</summary>
    public bool IsOnDashboard { get; }

    /// <summary>Whether the walkthrough recommends this widget.</summary>
    public bool IsRecommended
    {
        get => _isRecommended;
        // Only the Dashboard view model changes it, when the detected storage changes while the
        // walkthrough is open.
        internal set => SetProperty(ref _isRecommended, value);
    }

    /// <summary>Whether the walkthrough is to show this widget when Update Dashboard is pressed.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // WillBeRemoved depends on IsSelected, so it is raised only when the value actually
            // changes.
            if (SetProperty(ref _isSelected, value))
            {
                // A choice that was not on the Dashboard never shows as removed, whatever its
                // tick.
                OnPropertyChanged(nameof(WillBeRemoved));
            }
        }
    }

    /// <summary>Whether applying will take this widget off a Dashboard it is already on.</summary>
    public bool WillBeRemoved => IsOnDashboard && !IsSelected;
}
