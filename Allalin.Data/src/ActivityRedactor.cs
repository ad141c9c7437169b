using System.Text.RegularExpressions;

namespace Allalin.Data;

/// <summary>
/// Redacts secrets from a detail line bound for the activity log -- and bounds it in length.
/// </summary>
/// <remarks>
/// Two jobs: scrub credentials that would otherwise outlive the session that used them in
/// the local log, and keep a multi-kilobyte remote error out of the table.
///
/// Known secrets the caller holds are replaced first, longest first; then private key
/// blocks, URL userinfo, authorization headers, named credentials, JSON web tokens, AWS
/// access key ids and vendor tokens are replaced by pattern.
///
/// Paths and command names are deliberately not redacted: they are what an entry is about.
/// </remarks>
public static partial class ActivityRedactor
{
    /// <summary>What a redacted secret is replaced with.</summary>
    public const string Marker = "[redacted]";

    /// <summary>
    /// The most characters one detail line returned by <see cref="Redact"/> may hold.
    /// </summary>
    public const int MaximumLength = 2000;

    /// <summary>
    /// The shortest string worth replacing as a known secret. A password can
    /// be empty, and a one-character "secret" would shred every line it appears in.
    /// </summary>
    public const int ShortestKnownSecret = 4;

    /// <summary>
    /// A PEM private key block, encrypted or not, up to its end marker or the end of the text.
    /// </summary>
    [GeneratedRegex(
        @"-----BEGIN[A-Z0-9 ]*PRIVATE KEY-----[\s\S]*?(-----END[A-Z0-9 ]*PRIVATE KEY-----|$)",
        RegexOptions.CultureInvariant)]
    private static partial Regex PrivateKeyBlock();

    /// <summary>The user name and password in a URL's userinfo.</summary>
    [GeneratedRegex(
        @"(\b[a-zA-Z][a-zA-Z0-9+.\-]*://)[^\s/@:]+:[^\s/@]+@",
        RegexOptions.CultureInvariant)]
    private static partial Regex UrlPassword();

    /// <summary>An authorization scheme -- Bearer, Basic or Token -- followed by its credentials.</summary>
    [GeneratedRegex(
        @"\b(Bearer|Basic|Token)\s+[A-Za-z0-9\-._~+/]{8,}=*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AuthorizationHeader();

    /// <summary>
    /// A named credential followed by a separator and its value -- <c>password=…</c>,
    /// <c>"token": "…"</c>. The name and separator stay readable; the value is replaced.
    /// </summary>
    [GeneratedRegex(
        @"\b(password|passwd|pwd|passphrase|secret|secret[_\-]?access[_\-]?key|secret[_\-]?key|access[_\-]?key[_\-]?id|access[_\-]?key|client[_\-]?secret|api[_\-]?key|apikey|token|access[_\-]?token|refresh[_\-]?token|id[_\-]?token|session[_\-]?token|account[_\-]?key|shared[_\-]?access[_\-]?key|sharedaccesssignature|sig|signature|x-amz-signature|x-amz-credential|x-amz-security-token|private[_\-]?key|credentials?|auth)([""']?)(\s*[=:]\s*)(""[^""]*""|'[^']*'|[^\s;&,""'}]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NamedSecret();

    /// <summary>
    /// A JSON web token.
    /// </summary>
    [GeneratedRegex(
        @"\beyJ[A-Za-z0-9_\-]{5,}\.[A-Za-z0-9_\-]{5,}\.[A-Za-z0-9_\-]{5,}",
        RegexOptions.CultureInvariant)]
    private static partial Regex JsonWebToken();

    /// <summary>An AWS access key id -- 20 characters beginning AKIA or ASIA.</summary>
    [GeneratedRegex(@"\b(AKIA|ASIA)[A-Z0-9]{16}\b", RegexOptions.CultureInvariant)]
    private static partial Regex AwsAccessKeyId();

    /// <summary>
    /// A vendor token by its well-known prefix -- Google access (<c>ya29.</c>) and
    /// refresh (<c>1//</c>) tokens, Dropbox (<c>sl.</c>), GitHub (<c>gh[pousr]_</c>)
    /// and Slack (<c>xox[abpr]-</c>).
    /// </summary>
    [GeneratedRegex(
        @"\b(ya29\.[A-Za-z0-9_\-.]{10,}|1//[A-Za-z0-9_\-]{20,}|sl\.[A-Za-z0-9_\-]{20,}|gh[pousr]_[A-Za-z0-9]{20,}|xox[abpr]-[A-Za-z0-9\-]{10,})",
        RegexOptions.CultureInvariant)]
    private static partial Regex ProviderToken();

    /// <summary>
    /// Scrubs <paramref name="text"/> down to one line of at most
    /// <see cref="MaximumLength"/> characters, so it fits an activity row.
    /// </summary>
    /// <param name="text">The raw text; may be empty.</param>
    /// <param name="knownSecrets">
    /// Specific values to replace wherever they appear -- a saved password, say.
    /// Null or empty is fine; so is a blank value in it.
    /// </param>
    /// <remarks>
    /// Control characters, line breaks included, become spaces -- a detail is one line --
    /// and the result is capped, so one pathological line cannot fill the table.
    /// </remarks>
    public static string Redact(string text, IEnumerable<string>? knownSecrets = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        return Flatten(RemoveSecrets(text, knownSecrets));
    }

    /// <summary>
    /// Scrubs <paramref name="text"/> while keeping its line breaks, capped at
    /// <paramref name="maximumLength"/> characters.
    /// </summary>
    /// <param name="text">What to scrub.</param>
    /// <param name="maximumLength">
    /// The longest the result may be, <c>…</c> included.
    /// </param>
    /// <param name="knownSecrets">Specific values to remove wherever they occur.</param>
    /// <remarks>
    /// Every credential is removed before the text is truncated, or a secret cut off at the
    /// boundary would survive unmatched.
    /// </remarks>
    public static string RedactKeepingLines(
        string text,
        int maximumLength,
        IEnumerable<string>? knownSecrets = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumLength, 2);

        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // CRLF becomes LF before the patterns run, so a lone CR left over cannot be turned into a
        // space in the middle of a line pair.
        var normalised = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        var scrubbed = RemoveSecrets(normalised, knownSecrets);

        // Control characters become spaces; line breaks stay.
        var result = new System.Text.StringBuilder(Math.Min(scrubbed.Length, maximumLength));

        foreach (var character in scrubbed)
        {
            // The loop stops once the cap is reached, so a huge input is never copied in full.
            if (result.Length >= maximumLength)
            {
                break;
            }

            result.Append(character is '\n'
                ? '\n'
                : char.IsControl(character)
                    ? ' '
                    : character);
        }

        // Compares the scrubbed length, not the result's: when the text is cut, the last kept
        // character gives way to the ellipsis, so the result is exactly maximumLength long before
        // trimming.
        if (scrubbed.Length > maximumLength)
        {
            result.Length = maximumLength - 1;
            result.Append('…');
        }

        // Trimming runs after the cap, so the returned string can be shorter than maximumLength.
        return result.ToString().Trim();
    }

    /// <summary>
    /// Scrubs <paramref name="text"/> by every rule <see cref="Redact"/> applies, without
    /// flattening its lines or capping its length.
    /// </summary>
    /// <param name="text">The raw text; may be empty.</param>
    public static string RedactSecrets(string text)
    {
        return string.IsNullOrEmpty(text) ? string.Empty : RemoveSecrets(text, null);
    }

    /// <summary>
    /// Everything <see cref="Redact"/> scrubs that is not the line flattening and the
    /// length cap -- the part both entry points share.
    /// </summary>
    private static string RemoveSecrets(string text, IEnumerable<string>? knownSecrets)
    {
        var scrubbed = text;

        if (knownSecrets is not null)
        {
            // Longest first: when one secret is a prefix of another, replacing the shorter
            // one would leave the longer one's remainder readable. A too-short value is
            // skipped outright rather than replaced everywhere it occurs.
            foreach (var secret in knownSecrets
                .Where(secret => string.IsNullOrEmpty(secret) is false && secret.Trim().Length >= ShortestKnownSecret)
                .Distinct(StringComparer.Ordinal)
                .OrderByDescending(secret => secret.Length))
            {
                scrubbed = scrubbed.Replace(secret, Marker, StringComparison.Ordinal);
            }
        }

        // Whole first: a block's base64 body must never reach the word rules below and be
        // picked apart by them.
        scrubbed = PrivateKeyBlock().Replace(scrubbed, Marker);
        scrubbed = UrlPassword().Replace(scrubbed, "$1[redacted]@");
        scrubbed = AuthorizationHeader().Replace(scrubbed, "$1 [redacted]");
        // The name, optional quote and separator are kept: password = "x" becomes password =
        // [redacted].
        scrubbed = NamedSecret().Replace(scrubbed, "$1$2$3[redacted]");
        // The JWT, AWS and vendor rules run after the named rule, catching bare tokens that have
        // no name in front of them.
        scrubbed = JsonWebToken().Replace(scrubbed, Marker);
        scrubbed = AwsAccessKeyId().Replace(scrubbed, Marker);
        scrubbed = ProviderToken().Replace(scrubbed, Marker);

        return scrubbed;
    }

    /// <summary>
    /// One line of at most <see cref="MaximumLength"/> characters, <c>…</c> included:
    /// control characters become spaces, and text past the cap is cut.
    /// </summary>
    private static string Flatten(string text)
    {
        var result = new System.Text.StringBuilder(Math.Min(text.Length, MaximumLength));

        foreach (var character in text)
        {
            if (result.Length >= MaximumLength)
            {
                break;
            }

            result.Append(char.IsControl(character) ? ' ' : character);
        }

        if (text.Length > MaximumLength)
        {
            // With a 2000-character cap, a 2500-character text keeps 1999 characters plus the
            // ellipsis.
            result.Length = MaximumLength - 1;
            result.Append('…');
        }

        return result.ToString().Trim();
    }
}
