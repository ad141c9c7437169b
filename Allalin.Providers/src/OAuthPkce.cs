using System.Security.Cryptography;
using System.Text;

namespace Allalin.Providers;

/// <summary>
/// PKCE verifiers and the anti-forgery state a desktop sign-in needs.
/// </summary>
public static class OAuthPkce
{
    /// <summary>The only challenge method used — plain never is.</summary>
    public const string ChallengeMethod = "S256";

    /// <summary>A verifier is 43 to 128 unreserved characters; 32 random bytes encode to 43.</summary>
    public static string CreateVerifier() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>An anti-forgery value compared against what returns on the redirect.</summary>
    public static string CreateState() => Base64Url(RandomNumberGenerator.GetBytes(16));

    /// <summary>The S256 challenge for a verifier: the URL-safe base64 of its SHA-256.</summary>
    public static string ChallengeFor(string verifier)
    {
        // ASCII is enough here, because verifiers made by CreateVerifier use only base64url
        // characters.
        ArgumentException.ThrowIfNullOrEmpty(verifier);
        return Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    }

    /// <summary>
    /// Whether a redirect's state is the one that was sent — fixed-time, so the
    /// comparison does not turn into a way of guessing one.
    /// </summary>
    public static bool SameState(string? expected, string? actual)
    {
        if (expected is null || actual is null)
        {
            return false;
        }
        // FixedTimeEquals returns false straight away when the lengths differ, so only length can
        // leak through timing, and the state's length is not secret.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
    }

    /// <summary>
    /// Example: 32 bytes give 44 base64 characters including one "=" pad, which become 43 once
    /// trimmed.
    /// </summary>
    internal static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
