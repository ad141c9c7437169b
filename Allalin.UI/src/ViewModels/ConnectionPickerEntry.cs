using System.Windows.Input;
using Allalin.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One entry in the Ctrl+K connection picker: a menu action or a saved connection
/// with its open action. A <see cref="SeparatorHeader"/> entry marks the list's section
/// boundary, rendered as a dropdown divider.
/// </summary>
public sealed class ConnectionPickerEntry
{
    /// <summary>
    /// Header of the divider entry; not localized because the menu consumer renders it as a
    /// separator and never shows the text.
    /// </summary>
    public const string SeparatorHeader = "-";

    /// <summary>
    /// Private so that every entry comes from one of the factories below, which keep Command,
    /// ConnectionId and ProviderType consistent with the entry kind.
    /// </summary>
    private ConnectionPickerEntry(
        string header,
        ICommand? command,
        Guid? connectionId,
        bool isOpen,
        string connectionName,
        string workspaceName,
        ProviderType? providerType,
        string providerLabel,
        bool isCurrent)
    {
        // Header doubles as the separator marker: an entry whose header is exactly "-" counts as
        // the divider whichever factory made it.
        Header = header;
        Command = command;
        ConnectionId = connectionId;
        IsOpen = isOpen;
        ConnectionName = connectionName;
        WorkspaceName = workspaceName;
        ProviderType = providerType;
        ProviderLabel = providerLabel;
        // IsCurrent is only ever set by the full ForConnection overload; the other factories pass
        // false, so their Status shows at most "Open in a tab".
        IsCurrent = isCurrent;
    }

    /// <summary>Text shown in the picker list.</summary>
    public string Header { get; }

    /// <summary>Executed when the entry is chosen; Null for the divider.</summary>
    public ICommand? Command { get; }

    /// <summary>Saved connection this entry opens, or Null for a menu-action or divider entry.</summary>
    public Guid? ConnectionId { get; }

    /// <summary>True when <see cref="ConnectionId"/> has an open tab.</summary>
    public bool IsOpen { get; }

    /// <summary>True when the open tab is the currently active one rather than merely open elsewhere.</summary>
    public bool IsCurrent { get; }

    /// <summary>True when <see cref="ConnectionId"/> is open but not on screen.</summary>
    public bool IsOpenElsewhere => IsOpen && !IsCurrent;

    /// <summary>The saved connection's own name without its server or address.</summary>
    public string ConnectionName { get; }

    /// <summary>Workspace section containing this connection.</summary>
    public string WorkspaceName { get; }

    /// <summary>Provider type, or Null when the entry does not carry one.</summary>
    public ProviderType? ProviderType { get; }

    /// <summary>Localized protocol or provider name.</summary>
    public string ProviderLabel { get; }

    /// <summary>True when this entry is the dropdown divider rather than a menu action or connection.</summary>
    public bool IsSeparator => Header == SeparatorHeader;

    /// <summary>Screen-reader name for the entry; the divider contributes no announced text.</summary>
    public string AccessibleName => IsSeparator ? string.Empty : Header;

    /// <summary>
    /// The visible state marker: "On screen" when the tab is the active one, "Open in a tab"
    /// when it is open elsewhere, and an empty string otherwise.
    /// </summary>
    public string Status =>
        IsCurrent ? Localized.Of("On screen")
        : IsOpen ? Localized.Of("Open in a tab")
        : string.Empty;

    /// <summary>
    /// Case-insensitive search over the connection name, workspace and provider label.
    /// A blank query matches every entry.
    /// </summary>
    public bool Matches(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return true;
        // The query is trimmed, so " ssh " matches the same entries as "ssh"; the fields
        // themselves are not trimmed.
        string normalized = query.Trim();
        // Action entries have ConnectionName set to their header and empty workspace and provider,
        // so they match only on their header text.
        return ConnectionName.Contains(normalized, StringComparison.CurrentCultureIgnoreCase) ||
               WorkspaceName.Contains(normalized, StringComparison.CurrentCultureIgnoreCase) ||
               ProviderLabel.Contains(normalized, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>Creates a picker action backed by an existing ShellViewModel command.</summary>
    public static ConnectionPickerEntry Action(string header, ICommand command) =>
        new(header, command, null, false, header, string.Empty, null, string.Empty, false);

    /// <summary>Creates the divider entry shown between picker zones.</summary>
    public static ConnectionPickerEntry Separator() =>
        new(SeparatorHeader, null, null, false, string.Empty, string.Empty, null, string.Empty, false);

    /// <summary>Creates a picker entry that opens the owning connection when selected.</summary>
    public static ConnectionPickerEntry ForConnection(string header, Guid connectionId, bool isOpen, ICommand command) =>
        new(header, command, connectionId, isOpen, header, string.Empty, null, string.Empty, false);

    /// <summary>
    /// Creates an entry for one already grouped saved connection. <paramref name="providerLabel"/>
    /// is the protocol name that disambiguates two setups of the same connection.
    /// </summary>
    public static ConnectionPickerEntry ForConnection(
        string header,
        Guid connectionId,
        bool isOpen,
        ICommand command,
        string connectionName,
        string workspaceName,
        ProviderType providerType,
        string providerLabel,
        bool isCurrent) =>
        new(header, command, connectionId, isOpen, connectionName, workspaceName, providerType, providerLabel, isCurrent);

    /// <summary>Returns the text shown by the picker ItemsControl.</summary>
    public override string ToString() => Header;
}
