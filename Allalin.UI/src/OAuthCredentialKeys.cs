using Allalin.Providers;

namespace Allalin.UI;

/// <summary>The keys a browser sign-in's tokens are kept under in a connection's credential bag.</summary>
public static class OAuthCredentialKeys
{
    /// <summary>The keys of the tokens themselves, which a new sign-in replaces.</summary>
    public static IReadOnlyList<string> TokenKeys { get; } =
        [OAuthTokenSet.AccessTokenKey, OAuthTokenSet.RefreshTokenKey, OAuthTokenSet.ExpiresAtKey];
}
