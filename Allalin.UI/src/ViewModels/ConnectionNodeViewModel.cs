using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// A concrete connection row in the Connections sidebar: a saved connection with its
/// context-menu actions. Tree placement uses <see cref="SidebarNodeViewModel.Parent"/>; the
/// connection data lives on this model. Selection and expansion live in the sidebar.
/// </summary>
public sealed partial class ConnectionNodeViewModel : SidebarNodeViewModel
{
    /// <summary>
    /// Null when the row is built without actions (for example in tests); every command then
    /// reports it cannot execute rather than running against nothing.
    /// </summary>
    private readonly IConnectionNodeActions? _actions;

    /// <summary>Menu label for opening a connection in a new tab.</summary>
    public static string OpenMenuText => Localized.Of("Open in new tab");

    /// <summary>Menu label for opening the row editor over this connection.</summary>
    public static string EditMenuText => Localized.Of("Edit connection...");

    /// <summary>Menu label for replacing stored secret material.</summary>
    public static string ChangeCredentialsMenuText => Localized.Of("Change credentials...");

    /// <summary>Menu label for removing this connection (confirmation may intervene).</summary>
    public static string RemoveMenuText => Localized.Of("Remove connection...");

    /// <summary>Menu label for starting an immediate sync.</summary>
    public static string SyncMenuText => Localized.Of("Sync now");

    /// <summary>Menu label for granting or removing access for other people.</summary>
    public static string ShareMenuText => SharingText.ShareMenuText;

    /// <summary>Menu label for reviewing and removing access other people already have.</summary>
    public static string ManageSharingMenuText => SharingText.ManageMenuText;

    /// <summary>Instance accessor for <see cref="ShareMenuText"/> so AXAML bindings can reach it.</summary>
    public string ShareMenuLabel => ShareMenuText;

    /// <summary>Instance accessor for <see cref="ManageSharingMenuText"/> so AXAML bindings can reach it.</summary>
    public string ManageSharingMenuLabel => ManageSharingMenuText;

    /// <summary>Instance accessor for <see cref="OpenMenuText"/> so AXAML bindings can reach it.</summary>
    public string OpenMenuLabel => OpenMenuText;

    /// <summary>Menu label for attaching an integrated terminal tab to this connection.</summary>
    public static string OpenTerminalMenuText => Localized.Of("Open terminal");

    /// <summary>Instance accessor for <see cref="OpenTerminalMenuText"/>; SSH-only.</summary>
    public string OpenTerminalMenuLabel => OpenTerminalMenuText;

    /// <summary>Instance accessor for <see cref="EditMenuText"/> so AXAML bindings can reach it.</summary>
    public string EditMenuLabel => EditMenuText;

    /// <summary>Instance accessor for <see cref="ChangeCredentialsMenuText"/>.</summary>
    public string ChangeCredentialsMenuLabel => ChangeCredentialsMenuText;

    /// <summary>Instance accessor for <see cref="RemoveMenuText"/>.</summary>
    public string RemoveMenuLabel => RemoveMenuText;

    /// <summary>Instance accessor for <see cref="SyncMenuText"/>.</summary>
    public string SyncMenuLabel => SyncMenuText;

    /// <param name="name">Optional chosen nickname; the label falls back to the root folder name.</param>
    /// <param name="localFolderPath">Optional local folder to open this connection at.</param>
    /// <param name="tags">Tags attached to this connection; empty when untagged.</param>
    /// <param name="sharedWithCount">How many people this saved connection is shared with; zero means not shared.</param>
    public ConnectionNodeViewModel(
        Guid id,
        ProviderType providerType,
        string rootPath,
        IConnectionNodeActions? actions = null,
        string? name = null,
        string? localFolderPath = null,
        IReadOnlyList<string>? tags = null,
        int sharedWithCount = 0)
    {
        // An empty id would collide with other unsaved rows and could not be told apart when the
        // actions look the connection up, so it is rejected up front.
        if (id == Guid.Empty)
            throw new ArgumentException("Connection id must not be empty.", nameof(id));
        // Only rootPath is checked here because DisplayName falls back to it; name,
        // localFolderPath and tags all have null-tolerant defaults below.
        ArgumentNullException.ThrowIfNull(rootPath);

        _actions = actions;
        Id = id;
        ProviderType = providerType;
        RootPath = rootPath;
        // The provider label is computed once at construction; it feeds both AccessibleName and
        // the picker search, so the row does not follow a later catalog change.
        ProviderLabel = LabelFor(providerType);
        // Name is normalized before DisplayName is derived, so a nickname that normalizes to empty
        // still falls back to the root folder name.
        Name = ConnectionName.Normalize(name);
        DisplayName = ConnectionName.LabelFor(Name, providerType, rootPath);
        // Blank or whitespace input becomes null rather than an empty string, so callers only need
        // a null check to know no local folder was chosen.
        LocalFolderPath = string.IsNullOrWhiteSpace(localFolderPath)
            ? null
            : localFolderPath.Trim();
        // A null tag list becomes a shared empty array, so HasTags and any binding can read Tags
        // without a null check.
        Tags = tags ?? Array.Empty<string>();
        // Negative counts are clamped to zero: a count of -3 is stored as 0 and IsShared stays
        // false.
        SharedWithCount = Math.Max(0, sharedWithCount);
    }

    public Guid Id { get; }
    public ProviderType ProviderType { get; }
    public string RootPath { get; }
    public string ProviderLabel { get; }

    /// <summary>User-chosen nickname (case preserved); may be empty.</summary>
    public string Name { get; }

    /// <summary>Label shown in the sidebar: <see cref="Name"/> when set, otherwise the root folder name.</summary>
    public string DisplayName { get; }

    /// <summary>
    /// Optional local folder to open this connection at when it differs from the connection
    /// root. Null when none was given; blank input is treated as none and the value is trimmed.
    /// </summary>
    public string? LocalFolderPath { get; }

    /// <summary>Tags attached to this connection; empty when it isn't tagged with anything.</summary>
    public IReadOnlyList<string> Tags { get; }

    /// <summary>True when <see cref="Tags"/> holds at least one tag.</summary>
    public bool HasTags => Tags.Count > 0;

    /// <summary>Number of people this saved connection is shared with; zero when it is not shared.</summary>
    public int SharedWithCount { get; }

    /// <summary>True when this connection is shared with at least one person.</summary>
    public bool IsShared => SharedWithCount > 0;

    /// <summary>
    /// Compact sidebar indicator. It deliberately does not include usernames or group names,
    /// so unrelated sharing detail does not appear in the ordinary connection list.
    /// </summary>
    public string SharedWithText => IsShared
        ? SharingText.SharedWithCountFor(SharedWithCount)
        : string.Empty;

    /// <summary>True when a row is wired to actions; false for bare test rows. Gates the row commands.</summary>
    public bool CanAct => _actions is not null;

    /// <summary>True when this connection can attach an integrated terminal tab; only SSH.</summary>
    public bool OffersTerminal => ProviderType == ProviderType.Ssh;

    /// <summary>
    /// True when this row can open a terminal right now: it is wired to actions and its
    /// connection offers a terminal.
    /// </summary>
    public bool CanOpenTerminal => CanAct && OffersTerminal;

    /// <summary>
    /// The sharing count is appended only when shared, so an unshared row announces just its name
    /// and provider, with no trailing empty part.
    /// </summary>
    public override string AccessibleName => IsShared
        ? AccessibleNames.Join(DisplayName, ProviderLabel + AccessibleNames.ConnectionSuffix, SharedWithText)
        : AccessibleNames.Join(DisplayName, ProviderLabel + AccessibleNames.ConnectionSuffix);

    /// <summary>
    /// The active-connection bar projection of this saved connection.
    /// <see cref="DisplayName"/> is the bar's bookmark label: the nickname when set,
    /// otherwise the root folder name.
    /// </summary>
    public ActiveConnection ToActiveConnection() =>
        new(Id, ProviderType, RootPath, DisplayName);

    // The Relay* commands delegate to the single action surface; an unwired row disables
    // them instead of silently no-opping.
    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task Open() =>
        _actions?.OpenAsync(this) ?? Task.CompletedTask;

    /// <summary>
    /// Non-SSH rows keep this command disabled even when wired to actions, because CanOpenTerminal
    /// also requires OffersTerminal.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenTerminal))]
    private Task OpenTerminal() =>
        _actions?.OpenTerminalAsync(this) ?? Task.CompletedTask;

    /// <summary>
    /// Every command below uses the same CanAct gate; the null-conditional still guards the call
    /// because the source-generated command could be invoked directly.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task Edit() =>
        _actions?.EditAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task ChangeCredentials() =>
        _actions?.ChangeCredentialsAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task Share() =>
        _actions?.ShareAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task ManageSharing() =>
        _actions?.ManageSharingAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task Remove() =>
        _actions?.RemoveAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task Sync() =>
        _actions?.SyncAsync(this) ?? Task.CompletedTask;

    /// <summary>
    /// The catalog's display name is the localized provider label that the sidebar and the picker
    /// search both show.
    /// </summary>
    private static string LabelFor(ProviderType providerType) =>
        ConnectionFieldCatalog.DisplayNameFor(providerType);
}
