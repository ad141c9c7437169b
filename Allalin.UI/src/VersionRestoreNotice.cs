using Allalin.UI.Localization;
using Allalin.UI.ViewModels;

namespace Allalin.UI;

/// <summary>
/// What is said before an earlier version of a file is made its current content.
/// </summary>
public static class VersionRestoreNotice
{
    /// <summary>The heading of the window asking.</summary>
    public static string Title => Localized.Of("Restore version");

    /// <summary>The label of the confirming button - named for what it does, not "OK".</summary>
    public static string ConfirmLabel => Localized.Of("Restore");

    public static string QuestionFor(VersionRestoreRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Localized.Format("Restore the version of \"{0}\" from {1}?", request.Name,
            VersionHistoryRow.FormatWhen(request.VersionModifiedAt));
    }

    /// <summary>Whether the current content is kept - the one thing that makes this safe or not.</summary>
    public static string DetailFor(VersionRestoreRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return request.PreservesCurrent
            ? Localized.Of("The current content is kept as a version of its own, so this can be undone.")
            : Localized.Of("The current content is replaced without being kept. This cannot be undone.");
    }
}
