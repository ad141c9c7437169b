using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One provider on the new-connection dialog's overview, carrying both what the
/// screen shows and whether the search currently leaves it there.
/// </summary>
public sealed class ProviderOptionViewModel : ViewModelBase
{
    /// <summary>
    /// Starts true, so every card is on the dashboard before any search has run.
    /// </summary>
    bool _isShown = true;

    public ProviderOptionViewModel(ConnectionProviderForm form)
    {
        ArgumentNullException.ThrowIfNull(form);
        Form = form;
    }

    /// <summary>The provider form this entry chooses.</summary>
    public ConnectionProviderForm Form { get; private set; }

    /// <summary>
    /// Swaps in a fresh form of the same provider and re-announces the display
    /// name into the new culture, keeping this entry's place on the dashboard.
    /// </summary>
    /// <param name="form">A form built for <see cref="ProviderType"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="form"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="form"/> is a different provider's.</exception>
    internal void Adopt(ConnectionProviderForm form)
    {
        ArgumentNullException.ThrowIfNull(form);
        // Only a form of the same provider type may replace the current one, so the entry's
        // category and place on the dashboard stay fixed.
        if (form.ProviderType != Form.ProviderType)
        {
            throw new ArgumentException("A provider row can only adopt its own provider's form.", nameof(form));
        }

        // Swapped before the refresh, so the re-announced names are read from the new form.
        Form = form;
        // The display name, description and category label read through Form, so they must be
        // raised again for bindings to take the new culture.
        RefreshLocalizedText();
    }

    /// <summary>The provider the entry chooses.</summary>
    public ProviderType ProviderType => Form.ProviderType;

    /// <summary>The provider's name as the dashboard shows it.</summary>
    public string DisplayName => Form.DisplayName;

    /// <summary>What the provider connects, for a sentence of its own.</summary>
    public string Description => Form.Description;

    /// <summary>The category the provider files under.</summary>
    public ProviderCategory Category => CategoryOf(ProviderType);

    /// <summary>The category's display name, the second line of the card.</summary>
    /// <remarks>
    /// Announced as of itself, just as <see cref="DisplayName"/> and
    /// <see cref="Description"/> are.
    /// </remarks>
    public string CategoryLabel => Category switch
    {
        ProviderCategory.ObjectStorage => Localized.Of("Object storage"),
        ProviderCategory.RemoteProtocol => Localized.Of("Protocol"),
        _ => Localized.Of("Cloud drive"),
    };

    /// <summary>Whether the search leaves the card on the dashboard.</summary>
    public bool IsShown
    {
        get => _isShown;
        // SetProperty raises a change only when the value differs, so setting the same visibility
        // again is silent.
        internal set => SetProperty(ref _isShown, value);
    }

    /// <summary>
    /// Whether the provider is one the dashboard's search would keep - its name,
    /// what it is, or the category it files under contains <paramref name="term"/>.
    /// </summary>
    public bool Matches(string term) =>
        DisplayName.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
        Description.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
        CategoryLabel.Contains(term, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>The category a provider files under.</summary>
    /// <remarks>
    /// The object stores and the remote protocols are named; every other
    /// provider is a cloud drive.
    /// </remarks>
    public static ProviderCategory CategoryOf(ProviderType providerType) => providerType switch
    {
        ProviderType.AmazonS3 or ProviderType.AzureBlob or ProviderType.GoogleCloudStorage => ProviderCategory.ObjectStorage,
        ProviderType.Ftp or ProviderType.Sftp or ProviderType.Ssh or ProviderType.WebDav => ProviderCategory.RemoteProtocol,
        _ => ProviderCategory.CloudDrive,
    };

    /// <inheritdoc />
    /// <remarks>
    /// What the list announces for the row before the card's name reaches the
    /// accessibility tree.
    /// </remarks>
    public override string ToString() => DisplayName;
}
