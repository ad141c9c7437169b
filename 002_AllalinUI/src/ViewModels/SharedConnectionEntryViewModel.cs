namespace Allalin.UI.ViewModels;

using Allalin.Core;

/// <summary>A Connection another device shares with this one, used through that device.</summary>
public sealed class SharedConnectionEntryViewModel : SharedWithMeEntryViewModel
{
    public SharedConnectionEntryViewModel(SharedConnectionReference reference, SharedOwnerViewModel owner)
        : base(reference?.Name ?? throw new ArgumentNullException(nameof(reference)), owner)
    {
        Reference = reference;
    }

    public SharedConnectionReference Reference { get; }

    public ProviderType ProviderType => Reference.ProviderType;

    /// <summary>What this device may do with it.</summary>
    public string AccessText => SharingText.AccessDescriptionFor(Reference.Permissions);
}
