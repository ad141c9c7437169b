namespace Allalin.UI.ViewModels;

using System.Windows.Input;
using Allalin.Core;

/// <summary>One card of the sidebar's "Shared by me" list: a Workspace or Connection and the devices it is shared with.</summary>
public sealed class SharedByMeEntryViewModel : ViewModelBase
{
    private readonly SharedByMeResource _resource;

    /// <param name="manage">Opens the sharing window for this item.</param>
    /// <param name="clock">Words how long ago each recipient last used it.</param>
    public SharedByMeEntryViewModel(SharedByMeResource resource, ICommand manage, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(resource);
        ArgumentNullException.ThrowIfNull(manage);
        _resource = resource;
        ManageCommand = manage;
        Recipients = [.. resource.Recipients.Select(recipient => new SharedRecipientRowViewModel(recipient, resource.Kind, clock))];
    }

    public Guid Id => _resource.Id;

    public bool IsWorkspace => _resource.Kind == SharedResourceKind.Workspace;

    /// <summary>Whether the card shows its storage kind's icon rather than a Workspace's.</summary>
    public bool IsProviderSource => _resource.ProviderType is not null;

    public ProviderType? ProviderType => _resource.ProviderType;

    public string DisplayName => _resource.Name;

    public string Subtitle => IsWorkspace ? SharedResourcesText.WorkspaceKindText : ConnectionFieldCatalog.DisplayNameFor(_resource.ProviderType!.Value);

    public string OutgoingShareTooltip => SharedResourcesText.SharedWithCountFor(Recipients.Count);

    public IReadOnlyList<SharedRecipientRowViewModel> Recipients { get; }

    public string RecipientsAccessibleName => SharedResourcesText.RecipientsNameFor(DisplayName);

    public string AccessibleName => DisplayName + AccessibleNames.Separator + Subtitle + AccessibleNames.Separator + OutgoingShareTooltip;

    public string ManageLabel => SharedResourcesText.ManageText;

    public string ManageAccessibleName => SharedResourcesText.ManageNameFor(DisplayName);

    public ICommand ManageCommand { get; }
}
