using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
///     The fixed words of the setting that makes a connection present itself as a drive.
/// </summary>
/// <remarks>
///     Held in one place so that every place that shows the setting uses the same words
///     and they do not drift apart.
/// </remarks>
public static class ConnectionMountText
{
    /// <summary>What the setting is called, in the wording every place that refers to it uses.</summary>
    public static string Label => Localized.Of("Mount as a drive");

    /// <summary>What mounting does and what it needs, which does not vary by provider.</summary>
    /// <remarks>
    ///     Says what the user gets and what they need, and says nothing about how it is done.
    /// </remarks>
    public static string Hint => Localized.Of(
        "Shows this storage in your file manager, even while Allalin is closed, and puts it " +
        "back each time you log in. Needs FUSE on Linux or WinFsp on Windows; nothing extra " +
        "is needed on macOS.");
}
