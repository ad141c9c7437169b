namespace Allalin.Data;

/// <summary>
/// Checks a path a sync was handed against the folder it was handed with.
///
/// <para>
/// A path arrives from a record, so it is not trusted to stay inside the
/// folder being synced. It can hold a name Windows reserves, a character a
/// file name cannot hold, or a name such as <c>..</c> that walks out of the
/// folder; handed straight to the file system, a name like that could read or
/// overwrite a file outside the synced folder.
/// </para>
/// </summary>
public static class SyncLocalPaths
{
    /// <summary>
    /// The most links followed while walking a path to where it truly leads; a
    /// loop of links never ends, so a walk ends at this count.
    /// </summary>
    public const int MostLinksFollowed = 40;

    /// <summary>
    /// Null when the path is safe to use; otherwise a sentence saying why it is not.
    /// </summary>
    public static string? ProblemWith(string relativePath, LocalPathRules rules)
    {
        ArgumentNullException.ThrowIfNull(relativePath);
        ArgumentNullException.ThrowIfNull(rules);

        return SegmentsOf(relativePath, rules, out var problem) is not null ? null : problem;
    }

    /// <summary>
    /// The separate names the path is made of; also says why it cannot be read,
    /// when it has a name a file system cannot use.
    /// </summary>
    public static IReadOnlyList<string>? SegmentsOf(string relativePath, LocalPathRules rules, out string? problem)
    {
        ArgumentNullException.ThrowIfNull(relativePath);
        ArgumentNullException.ThrowIfNull(rules);

        problem = null;
        if (relativePath.Length == 0)
        {
            return [];
        }

        var segments = new List<string>();
        var start = 0;
        for (var index = 0; index <= relativePath.Length; index++)
        {
            var atSeparator = index < relativePath.Length && rules.IsSeparator(relativePath[index]);
            if (!atSeparator && index < relativePath.Length)
            {
                continue;
            }

            var segment = relativePath[start..index];
            start = index + 1;

            var found = DescribeSegment(segment, rules);
            if (found is not null)
            {
                problem = found;
                return null;
            }

            segments.Add(segment);
        }

        return segments;
    }

    /// <summary>
    /// True when <paramref name="candidate"/> is <paramref name="folder"/> itself
    /// or something the folder holds, compared as written.
    /// </summary>
    public static bool IsInside(string folder, string candidate, LocalPathRules rules)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(rules);

        var what = TrimTrailingSeparators(folder, rules);
        var who = TrimTrailingSeparators(candidate, rules);

        if (what.Length == 0 || who.Length == 0)
        {
            return false;
        }

        if (string.Equals(what, who, rules.Comparison))
        {
            return true;
        }

        return who.Length > what.Length
            && who.StartsWith(what, rules.Comparison)
            && (rules.IsSeparator(who[what.Length]) || rules.IsSeparator(what[^1]));
    }

    /// <summary>
    /// The path the sync would read or write, joined under
    /// <paramref name="localRoot"/>, or null when the path is not one to follow or
    /// already lands somewhere other than under it.
    /// </summary>
    /// <param name="localRoot">The folder the sync was handed with.</param>
    /// <param name="relativePath">The path, as the connection holds it: separate names from <paramref name="localRoot"/>.</param>
    /// <param name="problem">Says why there is nothing to return; null when there is something to return.</param>
    public static string? TryResolve(string localRoot, string relativePath, out string? problem)
    {
        return TryResolve(localRoot, relativePath, LocalPathRules.Current, out problem);
    }

    internal static string? TryResolve(string localRoot, string relativePath, LocalPathRules rules, out string? problem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localRoot);
        ArgumentNullException.ThrowIfNull(relativePath);

        var segments = SegmentsOf(relativePath, rules, out problem);
        if (segments is null)
        {
            return null;
        }

        string combined;
        string full;

        try
        {
            var root = Path.GetFullPath(localRoot);

            combined = segments.Count == 0 ? root : Path.Combine([root, .. segments]);
            full = Path.GetFullPath(combined);

            if (!IsInside(root, full, rules))
            {
                problem = "The path would land outside the folder being synced.";
                return null;
            }

            // A symbolic link along the path can lead outside the folder even
            // when the path itself reads as inside it.
            if (!StaysInsideThroughLinks(root, full, rules))
            {
                problem = "The path reaches outside the folder being synced through a symbolic link.";
                return null;
            }
        }
        catch (Exception exception) when (IsAnUnusablePath(exception))
        {
            problem = "The path is not one this computer can use.";
            return null;
        }

        return full;
    }

    /// <summary>
    /// True when the path would land inside the folder without naming the folder itself.
    /// </summary>
    public static bool IsSafelyInside(string localRoot, string localPath)
    {
        return IsSafelyInside(localRoot, localPath, LocalPathRules.Current);
    }

    internal static bool IsSafelyInside(string localRoot, string localPath, LocalPathRules rules)
    {
        if (string.IsNullOrWhiteSpace(localRoot) || string.IsNullOrWhiteSpace(localPath))
        {
            return false;
        }

        try
        {
            var root = Path.GetFullPath(localRoot);
            var full = Path.GetFullPath(localPath);

            return !string.Equals(TrimTrailingSeparators(root, rules), TrimTrailingSeparators(full, rules), rules.Comparison)
                && IsInside(root, full, rules)
                && StaysInsideThroughLinks(root, full, rules);
        }
        catch (Exception exception) when (IsAnUnusablePath(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// The path the file system truly resolves, with every link along it followed
    /// to where it really ends up.
    ///
    /// <para>
    /// A path that walks into a link still names where the link sits, not where it
    /// takes the file system.
    /// </para>
    /// </summary>
    public static string RealPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return RealPath(Path.GetFullPath(path), linksFollowed: 0);
    }

    /// <summary>
    /// The folder and the path both as neither holds a link, compared the way this
    /// platform compares paths.
    /// </summary>
    private static bool StaysInsideThroughLinks(string root, string full, LocalPathRules rules)
    {
        var realRoot = RealPath(root, linksFollowed: 0);

        var realFull = RealPath(full, linksFollowed: 0);

        return IsInside(realRoot, realFull, rules);
    }

    /// <param name="fullPath">A path that is already absolute and already cleaned of its dots.</param>
    private static string RealPath(string fullPath, int linksFollowed)
    {
        var root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(root))
        {
            throw new IOException("A path with no root cannot be resolved.");
        }

        var names = fullPath[root.Length..].Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);

        var walked = root;
        for (var index = 0; index < names.Length; index++)
        {
            var name = names[index];

            if (name == ".")
            {
                continue;
            }

            if (name == "..")
            {
                walked = Path.GetDirectoryName(walked) ?? walked;
                continue;
            }

            var next = Path.Combine(walked, name);
            var link = new FileInfo(next).LinkTarget;
            if (link is null)
            {
                // Nothing here is a link; whatever name comes next is either
                // there or not, and there is no link left to read through.
                if (!Path.Exists(next))
                {
                    return Path.Combine([next, .. names[(index + 1)..]]);
                }

                walked = next;
                continue;
            }

            if (linksFollowed >= MostLinksFollowed)
            {
                // A loop of links never ends; the walk is cut off here rather than
                // spun on for ever.
                throw new IOException("Too many symbolic links were followed resolving a path.");
            }

            // A target does not have to be absolute: it is read relative to the
            // folder the link sits in.
            var target = Path.GetFullPath(Path.IsPathRooted(link) ? link : Path.Combine(walked, link));

            // The rest of the path is still there to walk through.
            return RealPath(Path.Combine([target, .. names[(index + 1)..]]), linksFollowed + 1);
        }

        return walked;
    }

    /// <summary>
    /// Null when the name is one this file system will take; otherwise why it will not.
    /// </summary>
    private static string? DescribeSegment(string segment, LocalPathRules rules)
    {
        if (segment.Length == 0)
        {
            return "The path has an empty segment.";
        }

        if (segment is "." or "..")
        {
            return "The path names a parent or current folder, which could lead outside the folder being synced.";
        }

        if (segment.IndexOfAny(rules.InvalidNameCharacters.ToCharArray()) >= 0)
        {
            return $"The path holds a character {rules.Name} does not allow in a name.";
        }

        if (rules.RefusesDeviceNamesAndTrailingDotsOrSpaces)
        {
            // These are accepted as written and quietly changed by Windows, so the
            // file a sync wrote here would not be the file a later sync asks for.
            if (segment.EndsWith('.') || segment.EndsWith(' '))
            {
                return $"The path has a name ending in a dot or a space, which {rules.Name} silently drops.";
            }

            if (rules.IsDeviceName(segment))
            {
                return $"The path uses a name {rules.Name} reserves for a device.";
            }
        }

        return null;
    }

    private static string TrimTrailingSeparators(string path, LocalPathRules rules)
    {
        var end = path.Length;

        while (end > 1 && rules.IsSeparator(path[end - 1]) && !IsRootOnly(path[..end], rules))
        {
            end--;
        }

        return path[..end];
    }

    private static bool IsRootOnly(string path, LocalPathRules rules)
    {
        return (path.Length == 1 && rules.IsSeparator(path[0]))
            || (path.Length == 3 && rules.BackslashIsASeparator && path[1] == ':' && rules.IsSeparator(path[2]));
    }

    private static bool IsAnUnusablePath(Exception exception)
    {
        return exception is ArgumentException
            or IOException
            or NotSupportedException
            or UnauthorizedAccessException
            or System.Security.SecurityException;
    }
}
