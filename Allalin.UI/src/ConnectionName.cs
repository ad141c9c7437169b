using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
///     The whole of what a connection's own name is. Optional - an empty name is the
///     ordinary connection - recorded next to the rest of the connection and changing
///     nothing about what the connection does.
/// </summary>
public static class ConnectionName
{
    /// <summary>
    ///     How long a name may be, so following which connection is which stays words a
    ///     person can read rather than a paragraph.
    /// </summary>
    public const int MaximumLength = 120;

    /// <summary>What the Add-connection form asks with.</summary>
    public static string Label => Localized.Of("Connection name (optional)");

    /// <summary>Why someone would give a connection a name.</summary>
    public static string Hint => Localized.Of(
        "What this connection is called in the sidebar and in Settings. Leave it empty to " +
        "use its root path or provider instead. It changes nothing about how Allalin " +
        "connects.");

    /// <summary>Says why a name is refused.</summary>
    public static string TooLongText => Localized.Format(
        "A connection name can be at most {0} characters long.",
        MaximumLength);

    /// <summary>
    ///     Reduces what was typed to the name that is kept, or none when nothing was
    ///     kept - so that an empty name and one that was only typed spaces are stored as
    ///     the same connection (holding none), and a name copied with stray space around
    ///     it is stored without it.
    /// </summary>
    public static string? Normalize(string? name) =>
        string.IsNullOrWhiteSpace(name) ? null : name.Trim();

    /// <summary>Says why a name is not usable, or <see langword="null"/> when it is.</summary>
    public static string? Validate(string? name)
    {
        // Length is measured after trimming. 120 characters with spaces around them pass.
        var normalized = Normalize(name);

        // A null or whitespace-only name is always valid, since it means no name.
        return normalized is { Length: > MaximumLength } ? TooLongText : null;
    }

    /// <summary>
    ///     How a connection is named when it has a name of its own to give, and how it is
    ///     named when it has none: by its root path when it has one, and otherwise by the
    ///     provider it connects to.
    /// </summary>
    public static string LabelFor(string? name, ProviderType providerType, string? rootPath)
    {
        var display = Normalize(name);
        if (display != null)
        {
            return display;
        }

        // An empty root path falls through to the provider's display name, as a null one does.
        if (!string.IsNullOrEmpty(rootPath))
        {
            return rootPath;
        }

        return ConnectionFieldCatalog.DisplayNameFor(providerType);
    }

    /// <summary><see cref="LabelFor(string?, ProviderType, string?)"/>, of a connection itself.</summary>
    public static string LabelFor(Core.Connection connection) =>
        LabelFor(connection.Name, connection.ProviderType, connection.RootPath);
}
