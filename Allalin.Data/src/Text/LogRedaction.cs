using System.Text.RegularExpressions;

namespace Allalin.Data.Text
{
    /// <summary>
    /// Matches common credential / token fragments in log payloads (notably exception detail stored on
    /// background jobs and indexing warnings). The keyword is captured in group 1, an optional quote after
    /// it in group 2, the separator (<c>=</c> or <c>:</c> with surrounding whitespace) in group 3 and the
    /// value in group 4 (unquoted, <c>'…'</c> or <c>"…"</c>).
    /// </summary>
    internal static partial class LogRedaction
    {
        [GeneratedRegex(@"\b(password|passwd|pwd|passphrase|secret|secret[_\-]?access[_\-]?key|secret[_\-]?key|access[_\-]?key[_\-]?id|access[_\-]?key|client[_\-]?secret|api[_\-]?key|apikey|token|access[_\-]?token|refresh[_\-]?token|id[_\-]?token|session[_\-]?token|account[_\-]?key|shared[_\-]?access[_\-]?key|sharedaccesssignature|sig|signature|x-amz-signature|x-amz-credential|x-amz-security-token|private[_\-]?key|credentials?|auth)([""']?)(\s*[=:]\s*)(""[^""]*""|'[^']*'|[^\s;&,""'}]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
        public static partial Regex CredentialPattern();
    }
}
