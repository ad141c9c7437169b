using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One segment of the connection dialog's provider-category selector: which
/// category of provider is on show, and how many providers that category has.
/// <see cref="Category"/> is <see langword="null"/> for the "All" segment,
/// which shows every provider.
/// </summary>
public sealed class ProviderCategoryFilterViewModel : ViewModelBase
{
    /// <param name="category">The category this segment shows, or <see langword="null"/> for "All".</param>
    /// <param name="count">How many providers the category holds.</param>
    public ProviderCategoryFilterViewModel(ProviderCategory? category, int count)
    {
        // Null is kept as is, since it marks the "All" segment rather than a missing value.
        Category = category;
        // The count is taken as given and not checked against the providers.
        Count = count;
    }

    /// <summary>The category this segment shows; <see langword="null"/> is the "All" segment.</summary>
    public ProviderCategory? Category { get; }

    /// <summary>How many providers the category holds.</summary>
    public int Count { get; }

    /// <summary>The category's display name.</summary>
    public string Label => Category switch
    {
        ProviderCategory.ObjectStorage => Localized.Of("Cloud object storage"),
        ProviderCategory.RemoteProtocol => Localized.Of("Remote protocols"),
        null => Localized.Of("All"),
        _ => Localized.Of("Cloud drives"),
    };

    /// <summary>The count as the screen shows it.</summary>
    public string CountText => Count.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// The category's name and count, for what the control announces instead of
    /// its bare count.
    /// </summary>
    public string AccessibleName => AccessibleNames.Join(Label, CountText);

    /// <summary>Whether the category shows <paramref name="provider"/>.</summary>
    public bool Includes(ProviderOptionViewModel provider) =>
        Category is not { } category ||
        provider.Category == category;

    /// <inheritdoc />
    /// <remarks>
    /// What the control's item container announces when the selector itself has
    /// nothing worth announcing.
    /// </remarks>
    public override string ToString() => Label;
}
