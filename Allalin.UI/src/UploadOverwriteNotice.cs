using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// What is said before items that are already in the folder being uploaded to are replaced by what is
/// <see cref="TransfersViewModel.UploadToFolderAsync">coming in</see>.
/// </summary>
/// <remarks>
/// Reads the item names it is given, so nothing is stated that the drop did not actually contain.
/// </remarks>
public static class UploadOverwriteNotice
{
    /// <summary>How many names a sentence lists before it stops and says how many more.</summary>
    internal const int MostNamesListed = 5;

    /// <summary>The heading of the window asking.</summary>
    public static string Title
    {
        get { return Localized.Of("Replace existing items"); }
    }

    /// <summary>The label of the confirming button - named for what it does, not "OK".</summary>
    public static string ConfirmLabel
    {
        get { return Localized.Of("Replace"); }
    }

    /// <summary>
    /// The one line of the question, naming the item when there is one and counting them otherwise.
    /// </summary>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="ArgumentException"><paramref name="itemNames"/> is empty.</exception>
    public static string QuestionFor(IReadOnlyList<string> itemNames)
    {
        ArgumentNullException.ThrowIfNull(itemNames);
        if (itemNames.Count == 0)
        {
            throw new ArgumentException(
                "An overwrite is only confirmed for items that are really there.",
                nameof(itemNames));
        }

        // A single item is named in quotes. More than one is counted instead, because the names
        // are listed in the detail text.
        return itemNames.Count == 1
            ? $"Replace \"{itemNames[0]}\"?"
            : $"Replace {itemNames.Count} items?";
    }

    /// <summary>
    /// Which items, and where - what is shown under the question.
    /// </summary>
    /// <param name="itemNames">The items that would be overwritten, in the order they were dropped.</param>
    /// <param name="folderPath">Where they are; names the connection's root when it is blank.</param>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="ArgumentException"><paramref name="itemNames"/> is empty.</exception>
    public static string DetailFor(IReadOnlyList<string> itemNames, string folderPath)
    {
        ArgumentNullException.ThrowIfNull(itemNames);
        if (itemNames.Count == 0)
        {
            throw new ArgumentException(
                "An overwrite is only confirmed for items that are really there.",
                nameof(itemNames));
        }

        // A null, empty or whitespace-only path is worded as the connection's root.
        var where = string.IsNullOrWhiteSpace(folderPath) ? "this connection's root" : folderPath;
        // The verb follows the count: "exists" for one item, "exist" for several.
        return $"{Listed(itemNames)} already {(itemNames.Count == 1 ? "exists" : "exist")} in {where} and will be " +
               "replaced by what you are uploading. The copy on the remote storage is overwritten. This cannot be undone.";
    }

    /// <summary>
    /// The first names in full, quoted, and then how many more - a drop with hundreds of items is not
    /// hundreds of names in one sentence.
    /// </summary>
    private static string Listed(IReadOnlyList<string> itemNames)
    {
        // For example, 8 names give the first 5 quoted and "and 3 more". Exactly 5 names are all
        // listed with no tail.
        var quoted = itemNames.Take(MostNamesListed).Select(name => $"\"{name}\"");
        // Zero or negative when there are at most MostNamesListed names, in which case no "and
        // more" tail is added.
        var more = itemNames.Count - MostNamesListed;
        return more <= 0
            ? string.Join(", ", quoted)
            : $"{string.Join(", ", quoted)} and {more} more";
    }
}
