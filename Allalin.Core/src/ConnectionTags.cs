using System.Text.Json;

namespace Allalin.Core;

/// Rules for a Connection's tags, shared by every end that edits or reads them so all
/// normalise identically.
public static class ConnectionTags
{
    /// Longest accepted tag, in characters.
    public const int MaxLength = 32;

    /// Most tags one Connection may carry.
    public const int MaxCount = 20;

    public static IEqualityComparer<string> Comparer => StringComparer.OrdinalIgnoreCase;

    /// Trims one tag's surrounding whitespace; an all-whitespace tag becomes empty.
    public static string Clean(string tag) => tag?.Trim() ?? string.Empty;

    /// Whether one tag may be stored: 1-32 characters on one line, with no comma and no
    /// control character.
    public static bool IsAllowed(string tag) =>
        tag.Length is > 0 and <= MaxLength
        && !tag.Contains(',')
        && !tag.Any(char.IsControl);

    /// The tags in the order the user wrote them, trimmed and free of duplicates ignoring case.
    /// The first spelling wins. Empty tags are dropped.
    /// Throws when a tag is too long, contains a comma or control character, or too many remain.
    public static IReadOnlyList<string> Normalize(IEnumerable<string> tags)
    {
        ArgumentNullException.ThrowIfNull(tags);
        var accepted = new List<string>();
        // Comparing ignoring case means "Work" and "work" count as one tag, with the first
        // spelling kept.
        var seen = new HashSet<string>(Comparer);
        // Empty tags are filtered before IsAllowed, so blank input is dropped silently rather than
        // rejected.
        foreach (var tag in tags.Select(Clean).Where(tag => tag.Length > 0))
        {
            if (!IsAllowed(tag))
            {
                throw new ArgumentException(
                    $"A tag must be at most {MaxLength} characters on one line, without commas.",
                    nameof(tags));
            }

            if (seen.Add(tag))
            {
                accepted.Add(tag);
            }
        }

        // The count is checked after removing duplicates, so 25 entries that collapse to 20 are
        // accepted.
        if (accepted.Count > MaxCount)
        {
            throw new ArgumentException($"A Connection holds at most {MaxCount} tags.", nameof(tags));
        }

        return accepted;
    }

    /// The stored JSON form, or null when there are no tags.
    public static string? Serialize(IEnumerable<string> tags)
    {
        var normalized = Normalize(tags);
        // No tags is stored as null rather than an empty array, so Parse treats both the same.
        return normalized.Count == 0 ? null : JsonSerializer.Serialize(normalized);
    }

    /// Reads the stored form back. Null, empty, or unreadable JSON is simply no tags.
    public static IReadOnlyList<string> Parse(string? serialized)
    {
        if (string.IsNullOrWhiteSpace(serialized))
        {
            return Array.Empty<string>();
        }

        try
        {
            // Stored data is filtered, not rejected: bad tags are dropped, duplicates removed, and
            // anything past the first 20 discarded, so old or hand-edited values still load.
            return (JsonSerializer.Deserialize<string[]>(serialized) ?? [])
                .Select(Clean)
                .Where(IsAllowed)
                .Distinct(Comparer)
                .Take(MaxCount)
                .ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }
}
