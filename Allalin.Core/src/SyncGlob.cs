using System;
using System.Collections.Generic;
using System.Linq;

namespace Allalin.Core;

/// <summary>
/// A pattern, written the way .gitignore is written, that names part of a file tree - one folder or many.
///
/// Patterns are matched against a file's folder names plus its own name, relative to one tree, always
/// with forward slashes (a backslash in a pattern is read as a forward slash):
///
/// - "downloads"          - anything named downloads, at any depth ("a/downloads" too);
/// - "*.iso"              - anything, at any depth, whose name ends in .iso;
/// - "build/"             - only a folder named build; the trailing slash never matches a file;
/// - "/assets"            - assets directly under the tree root, and nowhere else;
/// - "logs/**/debug.log"  - a pattern of several names is matched from the tree root, and "**" stands
///                          for any number of folders, none included.
///
/// Within one name, "*" matches any run of characters, "?" exactly one, and "[abc]", "[a-z]" or
/// "[!abc]" one character of a class. Matching ignores case. "." and ".." are not allowed as names, and a
/// "[" that is never closed makes the pattern unusable.
/// </summary>
public sealed class SyncGlob
{
    /// <summary>
    /// The longest pattern a rule entry may spell. A pattern long enough to need this much room for its own
    /// text is one somebody mistyped or pasted by accident, and the matcher only needs a handful of
    /// comparisons per segment either way.
    /// </summary>
    public const int MaximumLength = 1000;

    /// <summary>
    /// Pattern names after backslashes become slashes and the outer slashes are trimmed. Never
    /// empty, and never holds "." or ".." as a name.
    /// </summary>
    private readonly string[] _segments;

    /// <summary>
    /// Only Parse and TryParse call this, so every instance has already passed DescribeProblem.
    /// </summary>
    private SyncGlob(string text, string[] segments, bool anchored, bool foldersOnly)
    {
        Text = text;
        _segments = segments;
        IsAnchored = anchored;
        MatchesFoldersOnly = foldersOnly;
    }

    /// <summary>
    /// The trimmed pattern as written, backslashes kept, so ToString shows what the user typed.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// True for a leading "/" or for any pattern of more than one name. False means the single name
    /// is compared against the path's last name only.
    /// </summary>
    public bool IsAnchored { get; }

    /// <summary>
    /// True when the pattern ended in "/", after backslashes were read as slashes.
    /// </summary>
    public bool MatchesFoldersOnly { get; }

    /// <summary>
    /// Parses <paramref name="pattern"/>, throwing an <see cref="ArgumentException"/> that describes the
    /// problem when it is not usable.
    /// </summary>
    public static SyncGlob Parse(string pattern)
    {
        if (!TryParse(pattern, out var glob, out var problem))
        {
            throw new ArgumentException(problem, nameof(pattern));
        }

        return glob!;
    }

    public static bool TryParse(string pattern, out SyncGlob? glob, out string? problem)
    {
        glob = null;
        problem = DescribeProblem(pattern);
        if (problem is not null)
        {
            return false;
        }

        // The problem check trimmed too, so the text measured there and the text parsed here are
        // the same.
        var text = pattern.Trim();
        var rest = text.Replace('\\', '/');

        // "/assets" anchors at the tree root and matches ONLY there.
        var rootAnchored = rest.StartsWith('/');

        // A trailing "/" means the pattern matches folders only, never a file of the same name.
        var foldersOnly = rest.EndsWith('/');

        // Empty entries are dropped, so "a//b" parses as "a/b". The leading and trailing slash
        // have already been read into the two flags above.
        var segments = rest.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        // A pattern of several segments is always matched from the tree root, as in gitignore.
        if (segments.Length > 1)
        {
            // For example, "logs/debug.log" matches only "logs/debug.log" under the root, never
            // "x/logs/debug.log".
            rootAnchored = true;
        }

        glob = new SyncGlob(text, segments, rootAnchored, foldersOnly);

        return true;
    }

    /// <summary>
    /// Describes why <paramref name="pattern"/> is not usable - including that it is empty - or returns null
    /// if it is. These are the mistakes somebody typing a glob does actually make.
    /// </summary>
    public static string? DescribeProblem(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return "A pattern must not be blank.";
        }

        if (pattern.Trim().Length > MaximumLength)
        {
            return $"A pattern must be at most {MaximumLength} characters long.";
        }

        if (pattern.Trim().Any(char.IsControl))
        {
            return "A pattern must not contain control characters.";
        }

        // Repeats TryParse's normalisation so the names checked here are exactly the names
        // TryParse will keep.
        var text = pattern.Trim().Replace('\\', '/');
        // "/" or "//" leaves no names at all, and the check below reports that.
        var segments = text.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            return "A pattern must name something, not just a slash.";
        }

        foreach (var segment in segments)
        {
            if (segment == "." || segment == "..")
            {
                return "A pattern must not contain \".\" or \"..\" as a folder name.";
            }

            if (!BracketsAreClosed(segment))
            {
                return "A pattern has a \"[\" that is never closed with \"]\".";
            }
        }

        return null;
    }

    /// <summary>
    /// Whether a path of <paramref name="segments"/> - its folder names in order, then its own name,
    /// relative to a tree root, with nothing else in it - matches this pattern.
    /// </summary>
    public bool Matches(IReadOnlyList<string> segments, bool isFolder)
    {
        // An empty list is allowed and means the tree root, which never matches.
        ArgumentNullException.ThrowIfNull(segments);

        // The tree root itself never matches, and a folders-only pattern never matches a file.
        if (segments.Count == 0 || MatchesFoldersOnly && !isFolder)
        {
            return false;
        }

        if (!IsAnchored)
        {
            // An unanchored pattern always has a single name, so only the path's own name counts.
            // With "*.iso", "a/b/disk.iso" is compared as "disk.iso".
            return _segments.Length == 1 && SegmentMatches(_segments[0], segments[^1]);
        }

        // An anchored pattern must use up the whole path, from its first name to its last.
        return PathMatches(0, segments, 0);
    }

    private bool PathMatches(int patternIndex, IReadOnlyList<string> path, int pathIndex)
    {
        while (true)
        {
            if (patternIndex == _segments.Length)
            {
                // The pattern is used up, so the match holds only if the path is used up too.
                // "build" does not match "build/x".
                return pathIndex == path.Count;
            }

            if (_segments[patternIndex] == "**")
            {
                // "**" matches zero or more whole folder names: try every suffix. Recursion depth is bounded
                // by segment count, and so is each loop, so pathological input stays polynomial.
                for (var next = pathIndex; next <= path.Count; next++)
                {
                    if (PathMatches(patternIndex + 1, path, next))
                    {
                        return true;
                    }
                }

                return false;
            }

            // A plain name consumes exactly one path name. Running out of path first is a
            // mismatch.
            if (pathIndex == path.Count || !SegmentMatches(_segments[patternIndex], path[pathIndex]))
            {
                return false;
            }

            patternIndex++;
            pathIndex++;
        }
    }

    /// <summary>
    /// Classic wildcard matching with backtracking on "*": "*" matches any run of characters, "?" exactly
    /// one.
    /// </summary>
    internal static bool SegmentMatches(string pattern, string name)
    {
        // For example, "*.iso" against "disk.iso": the star is noted at index 1, ".iso" fails at
        // "d", and the retry start moves forward until ".iso" lines up with the name's last four
        // characters.
        int patternIndex = 0, nameIndex = 0;
        // starIndex of -1 means no star has been seen yet, so there is nothing to backtrack to.
        int starIndex = -1, retryIndex = 0;

        while (nameIndex < name.Length)
        {
            // A run of stars is treated as one star. It first matches nothing, and the branch
            // below grows it.
            if (patternIndex < pattern.Length && pattern[patternIndex] == '*')
            {
                while (patternIndex < pattern.Length && pattern[patternIndex] == '*')
                {
                    patternIndex++;
                }

                starIndex = patternIndex;
                retryIndex = nameIndex;
            }
            else if (patternIndex < pattern.Length && OneCharacterMatches(pattern, ref patternIndex, name[nameIndex]))
            {
                nameIndex++;
            }
            else if (starIndex >= 0)
            {
                // Backtrack to the star and let it swallow one more character.
                patternIndex = starIndex;
                // The pattern restarts just after the star, and the name restarts one character
                // further on than last time.
                nameIndex = ++retryIndex;
            }
            else
            {
                return false;
            }
        }

        // Stars left over after the name is used up match the empty rest. "abc*" matches "abc".
        while (patternIndex < pattern.Length && pattern[patternIndex] == '*')
        {
            patternIndex++;
        }

        // Any other pattern text left over means the name ended too early.
        return patternIndex == pattern.Length;
    }

    private static bool OneCharacterMatches(string pattern, ref int p, char c)
    {
        var atom = pattern[p];

        // "?" matches any one character; a name is exactly one segment, so it never holds a "/".
        if (atom == '?')
        {
            p++;
            return true;
        }

        // TryMatchClass returns false when the class is never closed. The "[" then falls through
        // and is compared as a literal character.
        if (atom == '[' && TryMatchClass(pattern, p, c, out var afterClass, out var matched))
        {
            if (matched)
            {
                // The pattern moves past "]" only on a match. A miss leaves p alone so the star
                // backtracking starts from the same place.
                p = afterClass;
            }

            return matched;
        }

        if (SameIgnoringCase(atom, c))
        {
            p++;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Matches "[abc]", "[a-z]" and "[!abc]" starting at <paramref name="open"/> (which is "["). Returns
    /// false when the brackets are never closed on this segment, in which case the "[" is taken literally.
    /// </summary>
    private static bool TryMatchClass(string pattern, int open, char c, out int after, out bool matched)
    {
        after = open;
        matched = false;
        var i = open + 1;
        // "!" or "^" right after "[" negates the class. "[!a-c]" against 'd' finds no member, and
        // the negation turns that into a match.
        var negated = i < pattern.Length && pattern[i] is '!' or '^';
        if (negated)
        {
            i++;
        }

        var first = i;
        bool any = false;
        // A "]" in the first position is a member, not the close, so "[]a]" matches "]" or "a".
        while (i < pattern.Length && (pattern[i] != ']' || i == first))
        {
            var low = pattern[i];
            var high = low;
            // "a-z" is a range. A "-" just before "]" is literal, so "[a-]" matches "a" or "-".
            if (i + 2 < pattern.Length && pattern[i + 1] == '-' && pattern[i + 2] != ']')
            {
                high = pattern[i + 2];
                i += 2;
            }

            if (InRangeIgnoringCase(c, low, high))
            {
                any = true;
            }

            i++;
        }

        // Reaching the end without a "]" means the class is unclosed. DescribeProblem refuses such
        // patterns before they get here.
        if (i >= pattern.Length)
        {
            return false;
        }

        after = i + 1;
        // Returns true when exactly one of "found in the class" and "class is negated" holds.
        matched = any != negated;
        return true;
    }

    private static bool InRangeIgnoringCase(char c, char low, char high)
    {
        // The character and both of its case forms are tried, so "[A-Z]" matches "q" and "[a-z]"
        // matches "Q".
        var upper = char.ToUpperInvariant(c);
        var lower = char.ToLowerInvariant(c);
        return (c >= low && c <= high) || (upper >= low && upper <= high) || (lower >= low && lower <= high);
    }

    private static bool SameIgnoringCase(char a, char b)
    {
        // Invariant upper-casing keeps the result the same whatever the current culture is.
        return a == b || char.ToUpperInvariant(a) == char.ToUpperInvariant(b);
    }

    private static bool BracketsAreClosed(string segment)
    {
        for (var i = 0; i < segment.Length; i++)
        {
            if (segment[i] != '[')
            {
                continue;
            }

            var after = i + 1;
            if (after < segment.Length && segment[after] is '!' or '^')
            {
                after++;
            }

            var firstPosition = after;
            // Uses the same first-"]"-is-a-member rule as TryMatchClass, so both agree on where a
            // class ends.
            while (after < segment.Length && (segment[after] != ']' || after == firstPosition))
            {
                after++;
            }

            if (after >= segment.Length)
            {
                return false;
            }

            // Carry on after the closing bracket, so a following "[" opens a group of its own.
            i = after - 1;
        }

        return true;
    }

    public override string ToString()
    {
        return Text;
    }
}
