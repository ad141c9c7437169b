namespace Allalin.UI.ViewModels;

using System.Windows.Input;
using Allalin.Core;

/// <summary>A Connection another device shares with this one, used through that device.</summary>
public sealed class SharedConnectionEntryViewModel : SharedWithMeEntryViewModel
{
    /// <param name="open">Opens the Connection in a tab, as a Connection of this device's own opens.</param>
    public SharedConnectionEntryViewModel(SharedConnectionReference reference, SharedOwnerViewModel owner, ICommand open)
        : base(reference?.Name ?? throw new ArgumentNullException(nameof(reference)), owner)
    {
        ArgumentNullException.ThrowIfNull(open);
        Reference = reference;
        OpenCommand = open;
    }

    public SharedConnectionReference Reference { get; }

    public ICommand OpenCommand { get; }

    public ProviderType ProviderType => Reference.ProviderType;

    /// <summary>What this device may do with it.</summary>
    public string AccessText => SharingText.AccessDescriptionFor(Reference.Permissions);
}
