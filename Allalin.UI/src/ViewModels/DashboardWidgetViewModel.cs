namespace Allalin.UI.ViewModels;

/// <summary>
/// One live widget on the Dashboard. Its content cannot be drawn yet, so the card shows its name
/// and what it is for rather than an empty box.
/// </summary>
public sealed class DashboardWidgetViewModel : ViewModelBase
{
    /// <summary>Creates a widget for the given definition.</summary>
    /// <param name="definition">The widget to draw.</param>
    public DashboardWidgetViewModel(DashboardWidgetDefinition definition)
    {
        // The definition is shared with any choice made from it; this wrapper only exposes its
        // text.
        ArgumentNullException.ThrowIfNull(definition);
        Definition = definition;
    }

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

    /// <summary>Text shown where the widget will put its content.</summary>
    public string PlaceholderText => Definition.PlaceholderText;

    /// <summary>Text shown when a widget's data is unavailable.</summary>
    public string NoDataYetText => DashboardViewModel.NoDataYetText;

    /// <summary>
    /// Called by the Dashboard for every widget in the library, including ones not shown, so their
    /// text stays in the current language.
    /// </summary>
    internal void Redraw() => RefreshLocalizedText();
}
