namespace Allalin.UI.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>A paired device that shares something with this one, and whether it answers now.</summary>
public sealed partial class SharedOwnerViewModel : ViewModelBase
{
    public SharedOwnerViewModel(Guid deviceId, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        DeviceId = deviceId;
        Name = name;
    }

    public Guid DeviceId { get; }

    [ObservableProperty]
    public partial string Name { get; set; }

    /// <summary>Whether the owner answered when last asked.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PresenceText), nameof(IsOnline))]
    public partial OwnerPresence Presence { get; set; }

    /// <summary>When the owner was last asked, or null when it never was.</summary>
    public DateTimeOffset? CheckedAt { get; set; }

    public bool IsOnline => Presence == OwnerPresence.Online;

    public string PresenceText => Presence switch
    {
        OwnerPresence.Online => SharedResourcesText.OwnerOnlineText,
        OwnerPresence.Offline => SharedResourcesText.OwnerOfflineText,
        _ => SharedResourcesText.OwnerCheckingText,
    };
}
