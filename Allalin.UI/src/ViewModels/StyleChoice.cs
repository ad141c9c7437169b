namespace Allalin.UI.ViewModels;

/// <summary>
/// One choosable style, as the combo box presents it — the translated label
/// paired with the style it asks for, so a selection is applied rather than
/// matched by a string that would have to survive translation unchanged.
/// </summary>
public sealed class StyleChoice : ViewModelBase
{
    public StyleChoice(StyleDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // The definition is fixed for the lifetime of the choice. Style and Label are derived from
        // it rather than stored separately.
        Definition = definition;
    }

    public StyleDefinition Definition { get; }

    public AppearanceStyle Style => Definition.Style;

    /// <summary>The style's name, in the interface's language.</summary>
    public string Label => Localization.Localized.Of(Definition.EnglishName);

    /// <summary>
    /// The label itself — an <c>ItemsControl</c> of strings has nothing else
    /// to render.
    /// </summary>
    public override string ToString() => Label;
}
