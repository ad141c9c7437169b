using Allalin.Core;
using Allalin.Providers;

namespace Allalin.UI;

/// <summary>What makes an OAuth client registration unusable for a provider.</summary>
public static class OAuthClientRules
{
    /// <summary>Why <paramref name="client"/> cannot sign in to <paramref name="providerType"/>, or null when it can.</summary>
    public static string? ProblemWith(ProviderType providerType, OAuthClientRegistration client)
    {
        ArgumentNullException.ThrowIfNull(client);

        if (OAuthServices.For(providerType) is null)
        {
            return $"Allalin cannot sign in to {providerType} through a browser, so the client registered for it has no use.";
        }

        // The identifier travels in the authorisation address and the token request as it is.
        if (client.ClientId.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            return $"The {providerType} client identifier contains spaces or control characters.";
        }

        if (client.ClientSecret is { } secret && secret.Any(char.IsControl))
        {
            return $"The {providerType} client secret contains control characters.";
        }

        return null;
    }
}
