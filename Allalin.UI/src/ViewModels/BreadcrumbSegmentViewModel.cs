using CommunityToolkit.Mvvm.Input;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One segment of the breadcrumb row. It owns its own <see cref="NavigateCommand"/>, so a bound
/// <c>Button</c> enables itself from <see cref="CanNavigate"/> and routes a press straight
/// here — no per-row code-behind handler left to forget to re-wire.
/// </summary>
public sealed partial class BreadcrumbSegmentViewModel : ViewModelBase
{
    /// <summary>
    /// Null when the segment has no host; CanNavigate and NavigateAsync both treat that as "do
    /// nothing".
    /// </summary>
    private readonly IBreadcrumbNavigation? _navigation;

    /// <summary>
    /// A segment without a <paramref name="navigation"/> host never navigates anywhere.
    /// </summary>
    public BreadcrumbSegmentViewModel(
        string name,
        string path,
        bool isCurrent = false,
        ActiveConnection? connection = null,
        IBreadcrumbNavigation? navigation = null)
    {
        // Name and Path are always non-null, so bindings and path joins never see null; connection
        // and navigation may be null.
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(path);

        Name = name;
        Path = path;
        IsCurrent = isCurrent;
        Connection = connection;
        // The host is fixed at construction, so a crumb keeps pointing at the trail that built it
        // even after that trail is rebuilt.
        _navigation = navigation;
    }

    /// <summary>Display label of the segment.</summary>
    public string Name { get; }

    /// <summary>
    /// Full folder path of the segment, relative to the connection root, leading slash dropped.
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// Whether this is the folder actually on screen. The current segment never navigates.
    /// </summary>
    public bool IsCurrent { get; }

    /// <summary>
    /// What a screen reader says for the crumb: the folder's name, and for the folder on
    /// screen the marker <c>"current folder"</c> after it (see
    /// <see cref="AccessibleNames.CurrentFolderMarker"/>).
    /// </summary>
    public string AccessibleName =>
        IsCurrent
            ? AccessibleNames.Join(Name, AccessibleNames.CurrentFolderMarker)
            : Name;

    /// <summary>
    /// The connection the crumb belongs to. Navigation is restricted to the connection the
    /// file list is actually showing, so a stale crumb can never steer the wrong host.
    /// </summary>
    public ActiveConnection? Connection { get; }

    /// <summary>
    /// Whether <see cref="NavigateCommand"/> may run, as decided by the navigation host.
    /// Always false for a segment without a host.
    /// </summary>
    public bool CanNavigate =>
        _navigation?.CanNavigateTo(this) == true;

    /// <summary>Asks the navigation host to show <see cref="Path"/>.</summary>
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private Task NavigateAsync() =>
        _navigation?.NavigateToAsync(this) ?? Task.CompletedTask;
}
