/*
 * Saves and restores the shell's reopenable session (its tabs, selected tab and layout sizes) as
 * one versioned JSON string under a single UI-state key. SaveAsync stores what Format produces,
 * and LoadAsync fetches that key and hands it to Parse, which rebuilds the records. Parse returns
 * null for anything that is not a version-1 object with a tabs array. Both directions keep at most
 * 50 tabs, drop paths that fail UsablePath and clamp layout sizes, so a stale or edited value is
 * narrowed to these bounds rather than taken as it stands.
 */
using Allalin.Data;
using System.Text;
using System.Text.Json;

namespace Allalin.UI;

/// <summary>The session the app reopens with: the same tabs, selection and drawer heights.</summary>
public sealed record ShellSession(IReadOnlyList<RememberedTab> Tabs, int? Selected, ShellLayout Layout);

/// <summary>One tab worth reopening: a connection's file view, or a local terminal.</summary>
public sealed record RememberedTab(
    Guid? ConnectionId,
    string? RemotePath,
    string? LocalPath,
    bool Split,
    bool LocalPaneActive)
{
    /// <summary>A local shell has no connection to identify it, so it is always this one.</summary>
    public static RememberedTab Terminal { get; } = new(null, null, null, Split: false, LocalPaneActive: false);

    /// <summary>
    /// Only the connection id decides this, so a tab with paths but no id still counts as a
    /// terminal, and Format writes it as a bare terminal entry without its paths.
    /// </summary>
    public bool IsTerminal => ConnectionId is null;
}

/// <summary>The shell's proportions.</summary>
///
/// <remarks>Sizes outside these limits are clamped when they are read back, so a window that has
/// since shrunk cannot reopen with a list that no longer fits it.</remarks>
public sealed record ShellLayout(
    double? SidebarWidth,
    double? TransferQueueHeight,
    double? PaneShare,
    bool? TransferQueueExpanded,
    double? NavigationHeight = null)
{
    /// <summary>
    /// Each pair bounds one nullable size in Clamped; for example, a stored sidebar width of 1000
    /// comes back as 480, and one of 50 comes back as 180.
    /// </summary>
    public const double MinimumSidebarWidth = 180, MaximumSidebarWidth = 480;
    public const double MinimumTransferQueueHeight = 110, MaximumTransferQueueHeight = 640;
    public const double MinimumPaneShare = 0.15, MaximumPaneShare = 0.85;
    public const double MinimumNavigationHeight = 64, MaximumNavigationHeight = 800;

    /// <summary>Nothing to restore.</summary>
    public static ShellLayout None { get; } = new(null, null, null, null);

    /// <summary>
    /// Builds a new layout and copies TransferQueueExpanded unchanged, because only the four sizes
    /// have limits.
    /// </summary>
    public ShellLayout Clamped() => new(
        Clamp(SidebarWidth, MinimumSidebarWidth, MaximumSidebarWidth),
        Clamp(TransferQueueHeight, MinimumTransferQueueHeight, MaximumTransferQueueHeight),
        Clamp(PaneShare, MinimumPaneShare, MaximumPaneShare),
        TransferQueueExpanded,
        Clamp(NavigationHeight, MinimumNavigationHeight, MaximumNavigationHeight));

    /// <summary>
    /// A missing, NaN or infinite size becomes null rather than a limit: PaneShare 0.9 gives 0.85,
    /// but PositiveInfinity gives null, not 0.85.
    /// </summary>
    private static double? Clamp(double? value, double minimum, double maximum) =>
        value is { } size && double.IsFinite(size) ? Math.Clamp(size, minimum, maximum) : null;

    /// <summary>The stored values, in invariant culture.</summary>
    public override string ToString() => string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"sidebar {SidebarWidth}, navigation {NavigationHeight}, queue {TransferQueueHeight} ({TransferQueueExpanded}), panes {PaneShare}");
}

/// <summary>Reads and writes the <see cref="ShellSession"/> as UI state.</summary>
public class ShellSessionStore
{
    /// <summary>Under its own key, so it can never collide with other stored UI state.</summary>
    public const string SessionKey = "shell.session";

    /// <summary>Bumped when the stored shape changes; an unknown version is unreadable rather than misread.</summary>
    public const int FormatVersion = 1;

    /// <summary>The most tabs that are written or read back.</summary>
    public const int MostTabsRemembered = 50;

    /// <summary>Longer than any sane remote path, so a stored record cannot carry an unbounded string.</summary>
    public const int LongestPathRemembered = 4096;

    private const string ConnectionKind = "connection";
    private const string TerminalKind = "terminal";

    private readonly UiStateStore _uiState;

    public ShellSessionStore(UiStateStore uiState)
    {
        ArgumentNullException.ThrowIfNull(uiState);
        _uiState = uiState;
    }

    /// <summary>The remembered session, or <see langword="null"/> when none has been saved or it is unreadable.</summary>
    public virtual async Task<ShellSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // When the store's result has no entry for the key, nothing has been saved, so null is
        // returned without parsing.
        var stored = await _uiState.LoadAsync(SessionKey, cancellationToken).ConfigureAwait(false);
        return stored.TryGetValue(SessionKey, out var json) ? Parse(json) : null;
    }

    public virtual Task SaveAsync(ShellSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // SaveAsync is not async, so Format runs before SetAsync and any exception it throws
        // leaves SaveAsync directly instead of through the returned task.
        return _uiState.SetAsync(SessionKey, Format(session), cancellationToken);
    }

    public static string Format(ShellSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The list fixes which tabs are written, and the selection check below measures against
        // it: with 70 tabs and selection 60, only 50 are written and selected is stored as null.
        var tabs = session.Tabs.Take(MostTabsRemembered).ToList();

        // The writer's using block closes before buffer.ToArray, so disposing the writer flushes
        // its pending output into the stream before the bytes are read.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", FormatVersion);
            writer.WriteStartArray("tabs");
            foreach (var tab in tabs)
            {
                writer.WriteStartObject();
                // Only tabs with a connection id carry state; any other tab is written with
                // nothing but its kind.
                if (tab.ConnectionId is { } connectionId)
                {
                    writer.WriteString("kind", ConnectionKind);
                    // The id goes under a property named with the same constant as its kind, which
                    // ReadTab looks up the same way; the "D" form is hyphenated hex that
                    // Guid.TryParse reads back.
                    writer.WriteString(ConnectionKind, connectionId.ToString("D"));
                    WritePath(writer, "remote", tab.RemotePath);
                    WritePath(writer, "local", tab.LocalPath);
                    writer.WriteBoolean("split", tab.Split);
                    writer.WriteBoolean("localPaneActive", tab.LocalPaneActive);
                }
                else
                {
                    writer.WriteString("kind", TerminalKind);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            // A negative selection, or one past the last written tab, is stored as an explicit
            // null.
            if (session.Selected is { } selected and >= 0 && selected < tabs.Count)
            {
                writer.WriteNumber("selected", selected);
            }
            else
            {
                writer.WriteNull("selected");
            }

            // Sizes are clamped before writing, and WriteSize leaves out null or non-finite ones,
            // so a missing size is an absent property rather than the null used for paths.
            var layout = session.Layout.Clamped();
            writer.WriteStartObject("layout");
            WriteSize(writer, "sidebarWidth", layout.SidebarWidth);
            WriteSize(writer, "transferQueueHeight", layout.TransferQueueHeight);
            WriteSize(writer, "paneShare", layout.PaneShare);
            WriteSize(writer, "navigationHeight", layout.NavigationHeight);
            // An unknown expanded state is left out, and Parse then reads it back as null.
            if (layout.TransferQueueExpanded is { } expanded)
            {
                writer.WriteBoolean("transferQueueExpanded", expanded);
            }
            writer.WriteEndObject();

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>The remembered session, or <see langword="null"/> when <paramref name="stored"/> is not one this code wrote.</summary>
    /// <remarks>Anything it cannot vouch for — a different version, a wrong shape, garbage — reads as none at all.</remarks>
    public static ShellSession? Parse(string? stored)
    {
        // Null, empty or whitespace-only input gives null without calling the JSON parser.
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }

        // Only JsonException is caught, so malformed JSON reads as no session; the TryGet calls
        // below report bad shapes by returning false, not by throwing.
        try
        {
            using var document = JsonDocument.Parse(stored);
            var root = document.RootElement;
            // Version 2, a string "1" or a missing tabs array all give null rather than a partial
            // session, while a missing selected or layout is allowed.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var versionNumber)
                || versionNumber != FormatVersion
                || !root.TryGetProperty("tabs", out var tabsElement)
                || tabsElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            // A non-integer such as 1.5, a string or a missing value leaves the stored selection
            // null.
            int? selected = root.TryGetProperty("selected", out var selectedElement)
                && selectedElement.ValueKind == JsonValueKind.Number
                && selectedElement.TryGetInt32(out var selectedNumber)
                    ? selectedNumber
                    : null;

            var tabs = new List<RememberedTab>();
            int? restoredSelection = null;
            // entryIndex counts every array entry, rejected ones included, because selected refers
            // to stored positions. With entries [garbage, terminal, connection] and selected 2,
            // the terminal lands at 0 and the connection at 1, so restoredSelection is 1; if the
            // selected entry is itself rejected, the selection stays null.
            var entryIndex = 0;
            foreach (var entry in tabsElement.EnumerateArray())
            {
                // Only kept tabs count toward the cap, so more than 50 entries may be scanned when
                // some are rejected.
                if (tabs.Count >= MostTabsRemembered)
                {
                    break;
                }
                if (ReadTab(entry) is { } tab)
                {
                    if (selected == entryIndex)
                    {
                        restoredSelection = tabs.Count;
                    }
                    tabs.Add(tab);
                }
                entryIndex++;
            }

            // Without a layout object the result is ShellLayout.None; otherwise each size is read
            // on its own and the assembled layout is clamped.
            var layout = root.TryGetProperty("layout", out var layoutElement)
                && layoutElement.ValueKind == JsonValueKind.Object
                    ? new ShellLayout(
                        ReadSize(layoutElement, "sidebarWidth"),
                        ReadSize(layoutElement, "transferQueueHeight"),
                        ReadSize(layoutElement, "paneShare"),
                        layoutElement.TryGetProperty("transferQueueExpanded", out var expanded)
                        && expanded.ValueKind is JsonValueKind.True or JsonValueKind.False
                            ? expanded.GetBoolean()
                            : null,
                        ReadSize(layoutElement, "navigationHeight")).Clamped()
                    : ShellLayout.None;

            return new ShellSession(tabs, restoredSelection, layout);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for any entry it cannot use, and Parse then leaves that entry out.
    /// </summary>
    private static RememberedTab? ReadTab(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object
            || !entry.TryGetProperty("kind", out var kindElement)
            || kindElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        switch (kindElement.GetString())
        {
            case TerminalKind:
                // Every terminal entry maps to the one shared instance, and any extra properties
                // on it are ignored.
                return RememberedTab.Terminal;
            case ConnectionKind:
                // The id must be a string that parses as a Guid and is not Guid.Empty;
                // Guid.TryParse also accepts forms other than the "D" that Format writes.
                if (!entry.TryGetProperty(ConnectionKind, out var idElement)
                    || idElement.ValueKind != JsonValueKind.String
                    || !Guid.TryParse(idElement.GetString(), out var connectionId)
                    || connectionId == Guid.Empty)
                {
                    return null;
                }
                return new RememberedTab(
                    connectionId,
                    ReadPath(entry, "remote"),
                    ReadPath(entry, "local"),
                    ReadBoolean(entry, "split", fallback: true),
                    ReadBoolean(entry, "localPaneActive", fallback: false));
            default:
                return null;
        }
    }

    private static void WritePath(Utf8JsonWriter writer, string name, string? path)
    {
        // Runs the same check ReadPath applies, so an unusable path is written as an explicit null
        // and reads back as null either way.
        var usable = UsablePath(path);
        if (usable is null)
        {
            writer.WriteNull(name);
        }
        else
        {
            writer.WriteString(name, usable);
        }
    }

    private static string? ReadPath(JsonElement entry, string name) =>
        entry.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? UsablePath(element.GetString())
            : null;

    /// <summary>
    /// A path of 4096 characters is kept and one of 4097 is dropped, as is any path with a control
    /// character such as a newline or tab; an empty string passes.
    /// </summary>
    internal static string? UsablePath(string? path) =>
        path is null || path.Length > LongestPathRemembered || path.Any(char.IsControl) ? null : path;

    private static bool ReadBoolean(JsonElement entry, string name, bool fallback) =>
        entry.TryGetProperty(name, out var element)
        && element.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? element.GetBoolean()
            : fallback;

    private static void WriteSize(Utf8JsonWriter writer, string name, double? size)
    {
        if (size is { } value && double.IsFinite(value))
        {
            // Rounds finite sizes to four decimals, so a pane share of 0.333333 is stored as
            // 0.3333.
            writer.WriteNumber(name, Math.Round(value, digits: 4));
        }
    }

    /// <summary>
    /// A value yields a size only if it is a finite double; Parse then clamps it through
    /// ShellLayout.Clamped.
    /// </summary>
    private static double? ReadSize(JsonElement layout, string name) =>
        layout.TryGetProperty(name, out var element)
        && element.ValueKind == JsonValueKind.Number
        && element.TryGetDouble(out var value)
        && double.IsFinite(value)
            ? value
            : null;
}
