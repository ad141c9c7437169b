namespace Allalin.UI;

/// <summary>One OAuth client Allalin signs in as: its identifier and, for a client that has one, its secret.</summary>
public sealed record OAuthClientRegistration
{
    public OAuthClientRegistration(string clientId, string? clientSecret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ClientId = clientId.Trim();
        ClientSecret = string.IsNullOrWhiteSpace(clientSecret) ? null : clientSecret.Trim();
    }

    public string ClientId { get; }

    /// <summary>Null for a public client, which proves itself with PKCE alone.</summary>
    public string? ClientSecret { get; }

    /// <summary>The secret stays out of logs.</summary>
    public override string ToString() => $"OAuthClientRegistration {{ ClientId = {ClientId}, Secret = {(ClientSecret is null ? "none" : "[redacted]")} }}";
}
