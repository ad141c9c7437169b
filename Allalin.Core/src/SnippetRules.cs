namespace Allalin.Core;

/// <summary>The shapes of a snippet: how a name, a command, a tag and a package are cleaned,
/// and how the tag list goes into a single column and back out.</summary>
public static class SnippetRules
{
    /// <summary>
    /// Lengths count UTF-16 chars after trimming and line-ending normalization.
    /// </summary>
    public const int MaxNameLength = 120;
    public const int MaxPackageNameLength = 60;
    public const int MaxCategoryLength = 40;
    public const int MaxDescriptionLength = 1000;

    /// <summary>Upper bound for one command. Snippets are command lines, not general documents.</summary>
    public const int MaxCommandLength = 65536;
    public static int MaxTagLength => 32;
    public static int MaxTagCount => 20;

    /// <summary>Trims and checks a snippet name.</summary>
    public static string CleanName(string name) => CleanLine(name, MaxNameLength, nameof(name));

    /// <summary>Trims and checks a package name.</summary>
    public static string CleanPackageName(string name) => CleanLine(name, MaxPackageNameLength, nameof(name));

    /// <summary>Checks the command text. Trailing whitespace is dropped;
    /// everything else is kept exactly as typed, apart from line endings.</summary>
    public static string CleanCommand(string command)
    {
        // Only trailing whitespace goes, since leading indentation can matter inside a multi-line
        // command.
        string value = NormalizeLineEndings(command).TrimEnd();
        // A command of only blank lines is rejected even though TrimEnd alone already empties it;
        // both checks lead to the same error.
        if (value.Trim().Length == 0)
            throw new ArgumentException("A snippet needs a command.", nameof(command));
        if (value.Length > MaxCommandLength)
            throw new ArgumentException($"A snippet's command can be at most {MaxCommandLength} characters.", nameof(command));
        return value;
    }

    /// <summary>One optional line: trimmed, null when empty, and a problem beyond <paramref name="maxLength"/>.</summary>
    public static string? CleanOptional(string? value, int maxLength, string parameterName)
    {
        // Null counts as empty and yields null, so stored optional text is never an empty string.
        string text = NormalizeLineEndings(value).Trim();
        if (text.Length == 0)
            return null;
        if (text.Length > maxLength)
            throw new ArgumentException($"This can be at most {maxLength} characters.", parameterName);
        return text;
    }

    /// <summary>Checks a tag the same way Connections do, without the leading "#" or whitespace.</summary>
    public static string CleanTag(string tag) => ConnectionTags.Clean(tag).TrimStart('#').Trim();

    public static bool IsAllowedTag(string? tag) => ConnectionTags.IsAllowed(tag);

    /// <summary>Checks and de-duplicates a whole tag set by the same rules the Connection editor uses.</summary>
    public static IReadOnlyList<string> NormalizeTags(IEnumerable<string> tags)
    {
        ArgumentNullException.ThrowIfNull(tags);
        var result = new List<string>();
        var seen = new HashSet<string>(ConnectionTags.Comparer);
        // Tags that clean to empty are skipped instead of rejected, so a stray "#" or blank entry
        // is harmless.
        foreach (string cleaned in tags.Select(CleanTag).Where(tag => tag.Length > 0))
        {
            if (!IsAllowedTag(cleaned))
                throw new ArgumentException($"A tag must be at most {MaxTagLength} characters on one line, without commas.", nameof(tags));
            // Duplicates are judged by the Connection tag comparer and the first spelling wins.
            if (seen.Add(cleaned))
                result.Add(cleaned);
        }
        // The count limit applies after de-duplication, so repeated tags do not count twice.
        if (result.Count > MaxTagCount)
            throw new ArgumentException($"A snippet holds at most {MaxTagCount} tags.", nameof(tags));
        return result;
    }

    public static string? SerializeTags(IEnumerable<string> tags) =>
        ConnectionTags.Serialize(NormalizeTags(tags));

    public static IReadOnlyList<string> ParseTags(string? serialized) => ConnectionTags.Parse(serialized);

    /// <summary>Line endings as newlines, so a pasted or typed command is one text everywhere.</summary>
    public static string NormalizeLineEndings(string? text) =>
        (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    private static string CleanLine(string value, int maxLength, string parameterName)
    {
        string text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
            throw new ArgumentException("A name is required.", parameterName);
        // Control characters, newlines included, are refused so a name stays on one line.
        if (text.Length > maxLength || text.Any(char.IsControl))
            throw new ArgumentException($"A name must be at most {maxLength} characters on one line.", parameterName);
        return text;
    }
}
