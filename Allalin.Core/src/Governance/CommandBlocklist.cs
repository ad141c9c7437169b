/*
 * Flags shell, SQL, container and cluster commands that destroy data, stop systems or remove
 * resources, by testing the whole command text against one case-insensitive regex. The regex is
 * built once, when the class is first used, by passing a commented alternation of patterns to
 * Compile. IsDestructive is the only public entry point, and it simply reports whether any
 * alternative matches anywhere in the string.
 */
using System.Text.RegularExpressions;

namespace Allalin.Core.Governance;

/// <summary>
/// Catches obviously destructive shell commands before they run. This is a safety net,
/// not a sandbox — a sufficiently determined agent can always get around string matching.
/// </summary>
public static class CommandBlocklist
{
    /// <summary>
    /// Because of IgnorePatternWhitespace, the spaces and newlines here are ignored and each # line
    /// is a comment, so any real whitespace must be written as \s. For example, "git push origin
    /// -f" matches through the \s-f alternative, and "DROP TABLE x" matches because of IgnoreCase.
    /// </summary>
    private static readonly Regex Destructive = Compile(@"
        # rm with at least one argument — (?<![\w.-]) stops the 'rm' inside option
        # names such as --rm, so compose down --rm is not flagged here
        (?<![\w.-])rm\s+[^\s|;&]+
        # rmdir as a standalone word
        | \brmdir\b
        # docker resource pruning
        | \bdocker\s+(?:system|volume|image|container|network|builder)\s+prune\b
        | \bdocker\s+(?:rm|rmi|kill)\b
        | \bdocker\s+(?:volume|image|container|network)\s+rm\b
        # tearing down a compose stack with volume removal (-v / --volumes)
        | \bdocker(?:-|\s+)compose\s+down\b[^\n]*(?:-v\b|--volumes\b)
        # filesystem formatting / destroying
        | \bmkfs(?:\.\w+)?\b
        | \bdd\b[^\n]*\bof=
        | \b(?:shred|wipefs|fdisk|sfdisk|parted)\b
        # system power / init
        | \b(?:shutdown|reboot|halt|poweroff)\b
        | \binit\s+[06]\b
        # killing broadly or with -9/-KILL
        | \bkill(?:all)?\s+-(?:9|KILL)\b
        | \bpkill\b
        # SQL destruction
        | \bdrop\s+(?:table|database|schema|user|index)\b
        | \btruncate\s+(?:table\s+)?\w
        | \bdelete\s+from\b
        # dangerous git operations
        | \bgit\s+push\b[^\n]*(?:--force\b|--force-with-lease\b|\s-f\b)
        | \bgit\s+reset\s+--hard\b
        | \bgit\s+clean\s+-[a-zA-Z]*f
        # recursive permission changes
        | \b(?:chmod|chown|chgrp)\s+(?:-[a-zA-Z]*R[a-zA-Z]*|--recursive)\b
        # writing straight to a block device
        | >\s*/dev/(?:sd|hd|nvme|vd|xvd|mmcblk)\w*
        # fork bomb
        | :\(\)\s*\{[^}]*\};\s*:
        # stopping / disabling services
        | \bsystemctl\s+(?:stop|disable|mask|kill)\b
        # kubernetes destruction
        | \bkubectl\s+(?:delete|drain)\b
        # helm uninstall
        | \bhelm\s+(?:uninstall|delete)\b
        # terraform destroy
        | \bterraform\s+destroy\b
        # iptables flush
        | \biptables\s+(?:-F|--flush)\b
        # remove users / groups
        | \b(?:userdel|groupdel|deluser)\b
        # crontab removal
        | \bcrontab\s+-r\b
        # find with -delete
        | \bfind\b[^\n]*\s-delete\b
        ");

    /// <summary>
    /// IsMatch searches the whole string, not just its start, so "echo rm foo" is also flagged.
    /// Passing a null command throws ArgumentNullException.
    /// </summary>
    public static bool IsDestructive(string command) => Destructive.IsMatch(command);

    /// <summary>
    /// CultureInvariant makes case-insensitive matching independent of the current culture.
    /// </summary>
    private static Regex Compile(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
}
