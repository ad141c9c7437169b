namespace Allalin.UI.ViewModels;

/// <summary>One row of the sidebar's "Shared with me" list: a Workspace or a Connection another device shares.</summary>
public abstract class SharedWithMeEntryViewModel : ViewModelBase
{
    protected SharedWithMeEntryViewModel(string name, SharedOwnerViewModel owner)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(owner);
        Name = name;
        Owner = owner;
    }

    public string Name { get; }

    /// <summary>The device that shares it, with whether it answers now.</summary>
    public SharedOwnerViewModel Owner { get; }

    public string AccessibleName => SharedResourcesText.SharedItemNameFor(Name, Owner.Name);
}
