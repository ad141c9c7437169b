using System.Text.RegularExpressions;

namespace Allalin.Core;

/// <summary>Spots commands that deserve a confirmation before they run.</summary>
public static partial class SnippetSafety
{
    /// <summary>Commands that one stray click can hurt: deletion, stopping things, recursive changes,
    /// raw disk work, force pushes, database drops. The list matches the way these commands are
    /// written, with and without flags, and asking at a false positive costs one click.</summary>
    [GeneratedRegex(
        """
        (?<![\w.-])rm\s+[^\s|;&]+                                   # rm, whatever the flags or the path
        | \brmdir\b
        | \bdocker\s+(?:system|volume|image|container|network|builder)\s+prune\b
        | \bdocker\s+(?:rm|rmi|kill)\b
        | \bdocker\s+(?:volume|image|container|network)\s+rm\b
        | \bdocker(?:-|\s+)compose\s+down\b[^\n]*(?:-v\b|--volumes\b)
        | \bmkfs(?:\.\w+)?\b
        | \bdd\b[^\n]*\bof=
        | \b(?:shred|wipefs|fdisk|sfdisk|parted)\b
        | \b(?:shutdown|reboot|halt|poweroff)\b
        | \binit\s+[06]\b
        | \bkill(?:all)?\s+-(?:9|KILL)\b
        | \bpkill\b
        | \bdrop\s+(?:table|database|schema|user|index)\b
        | \btruncate\s+(?:table\s+)?\w
        | \bdelete\s+from\b
        | \bgit\s+push\b[^\n]*(?:--force\b|--force-with-lease\b|\s-f\b)
        | \bgit\s+reset\s+--hard\b
        | \bgit\s+clean\s+-[a-zA-Z]*f
        | \b(?:chmod|chown|chgrp)\s+(?:-[a-zA-Z]*R[a-zA-Z]*|--recursive)\b
        | >\s*/dev/(?:sd|hd|nvme|vd|xvd|mmcblk)\w*
        | :\(\)\s*\{[^}]*\};\s*:
        | \bsystemctl\s+(?:stop|disable|mask|kill)\b
        | \bkubectl\s+(?:delete|drain)\b
        | \bhelm\s+(?:uninstall|delete)\b
        | \bterraform\s+destroy\b
        | \biptables\s+(?:-F|--flush)\b
        | \b(?:userdel|groupdel|deluser)\b
        | \bcrontab\s+-r\b
        | \bfind\b[^\n]*\s-delete\b
        """,
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.IgnorePatternWhitespace)]
    private static partial Regex Destructive();

    /// <summary>
    /// A null or whitespace command is never destructive.
    /// </summary>
    public static bool LooksDestructive(string? command) => DestructiveParts(command).Count > 0;

    /// <summary>The distinct dangerous spots in a command, in order of first appearance, for the warning.</summary>
    public static IReadOnlyList<string> DestructiveParts(string? command)
    {
        // Matching is case-insensitive, so "RM -rf" and "rm -rf" are one warning part; the first
        // spelling is kept.
        if (string.IsNullOrWhiteSpace(command))
            return Array.Empty<string>();
        var parts = new List<string>();
        foreach (Match match in Destructive().Matches(command))
        {
            // Trimming drops the whitespace some alternatives match at their edges, so the same
            // command is listed once.
            string part = match.Value.Trim();
            if (part.Length > 0 && !parts.Contains(part, StringComparer.OrdinalIgnoreCase))
                parts.Add(part);
        }
        return parts;
    }
}
