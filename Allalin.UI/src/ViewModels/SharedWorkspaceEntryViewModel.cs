namespace Allalin.UI.ViewModels;

/// <summary>A Workspace another device shares, with the Connections of it this device accepted.</summary>
public sealed class SharedWorkspaceEntryViewModel : SharedWithMeEntryViewModel
{
    public SharedWorkspaceEntryViewModel(string name, SharedOwnerViewModel owner, IReadOnlyList<SharedConnectionEntryViewModel> connections)
        : base(name, owner)
    {
        ArgumentNullException.ThrowIfNull(connections);
        Connections = connections;
    }

    public IReadOnlyList<SharedConnectionEntryViewModel> Connections { get; }

    public string ConnectionCountText => SharedResourcesText.ConnectionCountFor(Connections.Count);
}
