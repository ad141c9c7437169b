using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The host a <see cref="BreadcrumbSegmentViewModel"/> navigates through: the segment carries no
/// navigation policy of its own.
/// </summary>
public interface IBreadcrumbNavigation
{
    /// <summary>
    /// Whether <paramref name="segment"/>'s folder may be opened right now (it is not the folder on
    /// screen and it belongs to the connection actually being shown).
    /// </summary>
    bool CanNavigateTo(BreadcrumbSegmentViewModel segment);

    /// <summary>
    /// Navigates the file list to <paramref name="segment"/>'s folder. Must refuse a stale segment
    /// (one that is no longer part of the current trail) rather than follow it.
    /// </summary>
    Task NavigateToAsync(BreadcrumbSegmentViewModel segment);
}

/// <summary>
/// Backs the address-bar breadcrumb row and owns its navigation.
///
/// <para>
/// The trail is rebuilt whenever the file list navigates. Its rebuild is a pure function of the
/// connection and the folder — no provider calls, no asynchrony — so it lives here as a synchronous
/// method.
/// </para>
/// </summary>
public sealed class BreadcrumbViewModel : ViewModelBase, IBreadcrumbNavigation, IDisposable
{
    internal const string RootFallbackName = "Root";

    private readonly FileListViewModel _fileList;
    private bool _disposed;

    /// <summary>The trail segments, root first; bound to the breadcrumb row.</summary>
    public ObservableCollection<BreadcrumbSegmentViewModel> Segments { get; } = new();

    /// <summary>Creates the trail and observes <paramref name="fileList"/> for navigation.</summary>
    public BreadcrumbViewModel(FileListViewModel fileList)
    {
        ArgumentNullException.ThrowIfNull(fileList);

        _fileList = fileList;
        // Subscribes before the first Rebuild so no change between the two is missed; Dispose must
        // unsubscribe or the file list keeps this alive.
        _fileList.PropertyChanged += OnFileListPropertyChanged;
        Rebuild();

        RedrawWhenTheLanguageChanges();
    }

    /// <inheritdoc />
    public bool CanNavigateTo(BreadcrumbSegmentViewModel segment)
    {
        return segment is not null
               && !segment.IsCurrent
               && !_disposed
               && segment.Connection is not null
               && segment.Connection == _fileList.Connection;
    }

    /// <inheritdoc />
    public Task NavigateToAsync(BreadcrumbSegmentViewModel segment)
    {
        // Re-checks CanNavigateTo because the command may run after a rebuild. Contains rejects
        // crumbs from an older trail, which can still match the current connection.
        if (!CanNavigateTo(segment) || !Segments.Contains(segment))
        {
            return Task.CompletedTask;
        }

        // Connection is non-null here because CanNavigateTo rejects a null one.
        return _fileList.ShowAsync(segment.Connection!, segment.Path);
    }

    /// <summary>Stops observing the file list. Safe to call more than once.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before unsubscribing so CanNavigateTo already answers false for every crumb.
        _disposed = true;
        _fileList.PropertyChanged -= OnFileListPropertyChanged;
    }

    private void OnFileListPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only a connection or folder change alters the trail; other file-list properties are
        // ignored.
        if (args.PropertyName is nameof(FileListViewModel.Connection) or nameof(FileListViewModel.CurrentPath))
        {
            Rebuild();
        }
    }

    private void Rebuild()
    {
        // Cleared first, so with no connection the row is left empty rather than showing a stale
        // trail.
        Segments.Clear();

        ActiveConnection? connection = _fileList.Connection;
        if (connection is null)
        {
            return;
        }

        IReadOnlyList<(string Name, string Path)> crumbs =
            CrumbsOf(RootLabelOf(connection), connection.RootPath, _fileList.CurrentPath);
        for (int i = 0; i < crumbs.Count; i++)
        {
            // The last crumb is the folder on screen, e.g. "Root", "a", "b" marks only "b"
            // current.
            Segments.Add(new BreadcrumbSegmentViewModel(
                crumbs[i].Name,
                crumbs[i].Path,
                isCurrent: i == crumbs.Count - 1,
                connection,
                this));
        }
    }

    /// <summary>
    /// The connection's own label when it has a display name, else the last segment of its root
    /// path as a fallback.
    /// </summary>
    internal static string RootLabelOf(ActiveConnection connection)
    {
        // The name is checked but Label is returned, so Label is what shows once any display name
        // is set.
        if (!string.IsNullOrWhiteSpace(connection.DisplayName))
        {
            return connection.Label;
        }

        string root = Normalize(connection.RootPath);
        int slash = root.LastIndexOf('/');
        string tail = slash < 0 ? root : root[(slash + 1)..];
        // A root of "/" or blank normalises to "", leaving no tail, so "Root" is shown instead.
        return tail.Length == 0 ? RootFallbackName : tail;
    }

    /// <summary>
    /// Splits <paramref name="rootPath"/>..<paramref name="currentPath"/> into one segment per
    /// folder, with the connection root itself as the first segment. When the folder on screen is
    /// not under the root, its own path follows the root crumb, resolved from the top rather than
    /// against the root.
    /// </summary>
    internal static IReadOnlyList<(string Name, string Path)> CrumbsOf(
        string rootLabel,
        string rootPath,
        string currentPath)
    {
        string root = Normalize(rootPath);
        // A null current path means the root itself, giving a trail of just the root crumb.
        string current = Normalize(currentPath ?? root);
        string? below = BelowTheRoot(root, current);
        // Under the root, crumb paths extend the root, e.g. root "srv/data", current
        // "srv/data/a/b" gives "srv/data/a", "srv/data/a/b". Outside it they start from empty.
        var path = below is null ? string.Empty : root;

        // The root is always the first crumb — clicking it climbs all the way back up.
        var crumbs = new List<(string Name, string Path)> { (rootLabel, root) };

        if (below is null)
        {
            // Not under the root: show the folder's own path rather than half-resolved.
            below = current;
        }

        // RemoveEmptyEntries drops doubled slashes, so "a//b" yields two crumbs, not an empty one.
        string[] segments = below.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (string segment in segments)
        {
            path = path.Length == 0 ? segment : path + "/" + segment;
            crumbs.Add((segment, path));
        }

        return crumbs;
    }

    /// <summary>
    /// Everything in <paramref name="current"/> below <paramref name="root"/>, or null when
    /// <paramref name="current"/> is not under it. The root itself is an empty string.
    /// </summary>
    private static string? BelowTheRoot(string root, string current)
    {
        // An empty root contains every path, so everything counts as below it.
        if (root.Length == 0)
        {
            return current;
        }

        if (string.Equals(current, root, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        // The slash check stops "srv/data2" from counting as under "srv/data"; comparison is
        // ordinal, so case matters.
        if (current.Length <= root.Length
            || !current.StartsWith(root, StringComparison.Ordinal)
            || current[root.Length] != '/')
        {
            return null;
        }

        return current[(root.Length + 1)..];
    }

    private static string Normalize(string path) =>
        (path ?? string.Empty).Trim().Trim('/');

    /// <summary>
    /// A breadcrumb's accessible name carries the localised "current folder" marker, so a language
    /// switch redraws the trail from the current connection and folder.
    /// </summary>
    protected override void RedrawForLanguage()
    {
        // Rebuilding makes fresh segments whose AccessibleName picks up the new marker text.
        base.RedrawForLanguage();
        Rebuild();
    }
}
