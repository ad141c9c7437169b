using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Describes a file copy between two connected locations, `Provider A
/// /report.pdf` to `Provider B /backup/report.pdf`, which no single
/// provider performs on its own.
/// </summary>
/// <remarks>
/// The copy is staged through a local file at <see cref="StagingPath"/>
/// between reading from the source and writing to the destination.
/// </remarks>
public sealed record CrossConnectionCopy(
    Guid SourceConnectionId,
    string SourcePath,
    Guid DestinationConnectionId,
    string DestinationPath,
    string StagingPath);

/// <summary>
/// What one recovery pass over cross-connection copies did: how many
/// uploads it queued again and how many staged files it removed.
/// </summary>
public sealed record CrossConnectionRecovery(int UploadsQueued, int StagedFilesRemoved)
{
    /// <summary>A recovery pass that found nothing awaiting.</summary>
    public static CrossConnectionRecovery None { get; } = new(0, 0);
}

/// <summary>
/// Describes one dashboard widget: its stable id, localized texts, icon,
/// the conditions a workspace must meet before it is suggested, and where
/// its content comes from.
/// </summary>
public sealed class DashboardWidgetDefinition
{
    private readonly Func<string> _title;
    private readonly Func<string> _description;
    private readonly Func<string> _placeholder;

    /// <summary>Creates a widget definition.</summary>
    /// <param name="id">
    /// A stable identifier, persisted with the dashboard layout. Must not
    /// change once a release ships, or saved layouts lose their place.
    /// </param>
    /// <param name="title">
    /// A function, not a string, so the title follows the active language
    /// (re-evaluated wherever it is shown), nothing captured at construction
    /// time goes stale on a language change.
    /// </param>
    /// <param name="description">See <paramref name="title"/>.</param>
    /// <param name="placeholder">
    /// Shown while this widget has no real content yet
    /// (<see cref="PlaceholderText"/>), resolved the same way as
    /// <paramref name="title"/>.
    /// </param>
    /// <param name="iconKey">Resource key of the widget's icon.</param>
    /// <param name="requirements">
    /// Every condition must hold before this widget is suggested
    /// (<see cref="IsRelevantTo"/>).
    /// </param>
    /// <param name="dataSources">
    /// Where this widget's content plausibly comes from
    /// (<see cref="DashboardDataSource"/>).
    /// </param>
    public DashboardWidgetDefinition(
        string id,
        Func<string> title,
        Func<string> description,
        Func<string> placeholder,
        string iconKey,
        IReadOnlyList<DashboardWidgetRequirement> requirements,
        IReadOnlyList<DashboardDataSource> dataSources)
    {
        // Id and IconKey reject null, empty and whitespace-only strings, while the text functions
        // are only checked for null here; what they return is not checked until Title, Description
        // or PlaceholderText is read.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(placeholder);
        ArgumentException.ThrowIfNullOrWhiteSpace(iconKey);
        ArgumentNullException.ThrowIfNull(requirements);
        ArgumentNullException.ThrowIfNull(dataSources);

        // The requirement and data-source lists are kept as passed, not copied, so a caller that
        // later changes a mutable list changes what IsRelevantTo checks.
        Id = id;
        // Only the functions are stored; each read of Title, Description or PlaceholderText calls
        // them again, so no text is cached between reads.
        _title = title;
        _description = description;
        _placeholder = placeholder;
        IconKey = iconKey;
        Requirements = requirements;
        DataSources = dataSources;
    }

    /// <summary>Stable identifier, persisted with the dashboard layout.</summary>
    public string Id { get; }

    /// <summary>Localized title, resolved every time it is read.</summary>
    public string Title => _title();

    /// <summary>Localized one-line description, resolved every time it is read.</summary>
    public string Description => _description();

    /// <summary>
    /// Localized placeholder text shown while this widget has nothing real
    /// to show yet, resolved every time it is read.
    /// </summary>
    public string PlaceholderText => _placeholder();

    /// <summary>Resource key of this widget's icon.</summary>
    public string IconKey { get; }

    /// <summary>
    /// Every condition that must hold before this widget is suggested
    /// (<see cref="IsRelevantTo"/>).
    /// </summary>
    public IReadOnlyList<DashboardWidgetRequirement> Requirements { get; }

    /// <summary>
    /// Where this widget's content plausibly comes from (see
    /// <see cref="DashboardDataSource"/>).
    /// </summary>
    public IReadOnlyList<DashboardDataSource> DataSources { get; }

    /// <summary>
    /// Whether <paramref name="storage"/> satisfies every
    /// <see cref="Requirements"/>: <see cref="DashboardWidgetRecommender.Recommend"/>'s
    /// per-widget filter. An empty <see cref="Requirements"/> is always
    /// relevant.
    /// </summary>
    public bool IsRelevantTo(WorkspaceStorage storage)
    {
        // Checked before the requirements are evaluated, so a null storage throws even when
        // Requirements is empty.
        ArgumentNullException.ThrowIfNull(storage);
        // All returns true on an empty list, so a widget with no requirements is suggested for
        // every workspace, including one where HasWorkspace is false.
        return Requirements.All(requirement => IsMet(requirement, storage));
    }

    /// <summary>
    /// Every DashboardWidgetRequirement value needs its own arm here; a value without one throws
    /// from IsRelevantTo and so from Recommend, rather than being treated as met or unmet.
    /// </summary>
    private static bool IsMet(DashboardWidgetRequirement requirement, WorkspaceStorage storage) => requirement switch
    {
        DashboardWidgetRequirement.ActiveWorkspace => storage.HasWorkspace,
        DashboardWidgetRequirement.Connection => storage.HasConnections,
        DashboardWidgetRequirement.LocalStorage => storage.HasLocalStorage,
        _ => throw new ArgumentOutOfRangeException(nameof(requirement), requirement, null),
    };

    /// <summary>
    /// Prints only Id, without calling the text functions, so logging a definition never resolves
    /// localized text.
    /// </summary>
    public override string ToString() => $"DashboardWidgetDefinition {{ Id = {Id} }}";
}

/// <summary>
/// The built-in dashboard widgets' catalog (<see cref="All"/>), and a
/// lookup over it (<see cref="Find"/>).
/// </summary>
public static class DashboardWidgetLibrary
{
    /// <summary>
    /// Looks a built-in widget up by its stable <see
    /// cref="DashboardWidgetDefinition.Id"/>, or <see langword="null"/> if
    /// there is no built-in widget with that id.
    /// </summary>
    public static DashboardWidgetDefinition? Find(string id) => All.FirstOrDefault(widget =>
        string.Equals(widget.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Space used and available across connected storage. Needs an active
    /// workspace with at least one connection.
    /// </summary>
    public static DashboardWidgetDefinition Storage { get; } = new(
        id: "storage",
        title: () => Localization.Localized.Of("Storage"),
        description: () => Localization.Localized.Of("Space used and available"),
        placeholder: () => Localization.Localized.Of(
            "Storage used across your connections will appear here."),
        iconKey: "DashboardStorageIcon",
        requirements: [DashboardWidgetRequirement.ActiveWorkspace, DashboardWidgetRequirement.Connection],
        dataSources: [
            DashboardDataSource.DetectedStorage,
            DashboardDataSource.ListingCache,
            DashboardDataSource.FolderWalk,
        ]);

    /// <summary>
    /// Your connections at a glance, with their status. No local storage
    /// needed to look at connections themselves.
    /// </summary>
    public static DashboardWidgetDefinition Connections { get; } = new(
        id: "connections",
        title: () => Localization.Localized.Of("Connections"),
        description: () => Localization.Localized.Of("Linked providers and accounts"),
        placeholder: () => Localization.Localized.Of(
            "A summary of your connections and their status will appear here."),
        iconKey: "DashboardConnectionsIcon",
        requirements: [DashboardWidgetRequirement.ActiveWorkspace],
        dataSources: [
            DashboardDataSource.DetectedStorage,
            DashboardDataSource.ConnectionRepository,
            DashboardDataSource.ActivityLog,
            DashboardDataSource.SshSessions,
        ]);

    /// <summary>
    /// Files recently opened or changed, drawn from the activity log and
    /// transfer history.
    /// </summary>
    public static DashboardWidgetDefinition RecentFiles { get; } = new(
        id: "recent-files",
        title: () => Localization.Localized.Of("Recent files"),
        description: () => Localization.Localized.Of("Recently opened and changed"),
        placeholder: () => Localization.Localized.Of(
            "Files you opened or changed recently will appear here."),
        iconKey: "DashboardRecentFilesIcon",
        requirements: [DashboardWidgetRequirement.ActiveWorkspace, DashboardWidgetRequirement.Connection],
        dataSources: [
            DashboardDataSource.ActivityLog,
            DashboardDataSource.TransferHistory,
        ]);

    /// <summary>
    /// Everything the activity log recorded recently, such as conflicts and
    /// connection changes.
    /// </summary>
    public static DashboardWidgetDefinition Activity { get; } = new(
        id: "activity",
        title: () => Localization.Localized.Of("Activity"),
        description: () => Localization.Localized.Of("What happened lately"),
        placeholder: () => Localization.Localized.Of(
            "Recent activity, such as conflicts and connection changes, will appear here."),
        iconKey: "DashboardActivityIcon",
        requirements: [DashboardWidgetRequirement.ActiveWorkspace],
        dataSources: [DashboardDataSource.ActivityLog]);

    /// <summary>
    /// Uploads in progress and recently finished, from the transfer queue
    /// and transfer history.
    /// </summary>
    public static DashboardWidgetDefinition Uploads { get; } = new(
        id: "uploads",
        title: () => Localization.Localized.Of("Uploads"),
        description: () => Localization.Localized.Of("Sent to your connections"),
        placeholder: () => Localization.Localized.Of(
            "Uploads in progress and recently finished will appear here."),
        iconKey: "DashboardUploadsIcon",
        requirements: [
            DashboardWidgetRequirement.ActiveWorkspace,
            DashboardWidgetRequirement.Connection,
            DashboardWidgetRequirement.LocalStorage,
        ],
        dataSources: [DashboardDataSource.TransferQueue, DashboardDataSource.TransferHistory]);

    /// <summary>
    /// The download counterpart of <see cref="Uploads"/>, with the same
    /// sources.
    /// </summary>
    public static DashboardWidgetDefinition Downloads { get; } = new(
        id: "downloads",
        title: () => Localization.Localized.Of("Downloads"),
        description: () => Localization.Localized.Of("Saved to this computer"),
        placeholder: () => Localization.Localized.Of(
            "Downloads in progress and recently finished will appear here."),
        iconKey: "DashboardDownloadsIcon",
        requirements: [
            DashboardWidgetRequirement.ActiveWorkspace,
            DashboardWidgetRequirement.Connection,
            DashboardWidgetRequirement.LocalStorage,
        ],
        dataSources: [DashboardDataSource.TransferQueue, DashboardDataSource.TransferHistory]);

    /// <summary>
    /// Every built-in widget.
    /// </summary>
    public static IReadOnlyList<DashboardWidgetDefinition> All { get; } =
    [
        Storage,
        Connections,
        RecentFiles,
        Activity,
        Uploads,
        Downloads,
    ];
}

/// <summary>
/// One built-in widget's recommendation status for a given workspace
/// (<see cref="DashboardWidgetRecommender.Recommend"/>).
/// </summary>
public sealed record DashboardWidgetRecommendation(
    DashboardWidgetDefinition Widget,
    bool IsOnDashboard);

/// <summary>
/// Checks which built-in widgets a workspace's <see cref="WorkspaceStorage"/>
/// makes relevant (<see cref="DashboardWidgetDefinition.IsRelevantTo"/>),
/// and whether each is already on the dashboard.
/// </summary>
public static class DashboardWidgetRecommender
{
    /// <summary>
    /// The workspace's relevant built-in widgets, in
    /// <see cref="DashboardWidgetLibrary.All"/>'s own order, each marked
    /// with whether it is already among <paramref name="widgetsOnDashboard"/>.
    /// </summary>
    /// <remarks>
    /// Relevance is re-evaluated from current state on every call, not
    /// persisted anywhere.
    /// </remarks>
    public static IReadOnlyList<DashboardWidgetRecommendation> Recommend(
        WorkspaceStorage storage, IEnumerable<string> widgetsOnDashboard)
    {
        ArgumentNullException.ThrowIfNull(storage);
        ArgumentNullException.ThrowIfNull(widgetsOnDashboard);

        // Ordinal set, matching Find's ordinal id comparison, so ids differing only in case count
        // as different widgets. Duplicate ids in widgetsOnDashboard collapse into one entry, and
        // an empty sequence marks every relevant widget as not on the dashboard. Enumerated once
        // here, so a lazy sequence is not re-run per widget.
        var onDashboard = widgetsOnDashboard.ToHashSet(StringComparer.Ordinal);
        // Filters and preserves DashboardWidgetLibrary.All's order, so suggestions keep the
        // catalog's order no matter how widgetsOnDashboard is ordered. A widget that fails any
        // requirement is left out entirely rather than returned with IsOnDashboard false.
        return [.. DashboardWidgetLibrary.All
            .Where(widget => widget.IsRelevantTo(storage))
            .Select(widget => new DashboardWidgetRecommendation(
                widget, onDashboard.Contains(widget.Id)))];
    }
}

/// <summary>
/// A connection found in the workspace, with the local folder it is synced
/// to, if any.
/// </summary>
public sealed record DetectedConnection(
    Guid ConnectionId,
    ProviderType ProviderType,
    string DisplayName,
    string? LocalFolderPath)
{
    /// <summary>The kind of storage this connection's provider offers.</summary>
    public StorageKind Kind => StorageKinds.Of(ProviderType);

    /// <summary>Whether this connection has a local folder.</summary>
    public bool IsSyncedLocally => LocalFolderPath is not null;
}
