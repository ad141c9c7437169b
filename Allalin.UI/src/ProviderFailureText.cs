using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>The words a failed connection is reported in: a headline for why it failed, then what the storage said.</summary>
public static class ProviderFailureText
{
    /// <summary>What a failure for <paramref name="reason"/> means and what to check.</summary>
    public static string HeadlineFor(ErrorReason reason) => reason switch
    {
        ErrorReason.AuthFailure => Localized.Of("Signing in was refused. The credentials are wrong, expired or revoked - check the key, password or key file for a typo, and check that this computer's clock is correct."),
        ErrorReason.PermissionDenied => Localized.Of("Access was refused. Most often the account is not allowed to reach this location; it can also mean the credentials themselves are wrong. Check the account's permissions first, then the key."),
        ErrorReason.NetworkFailure => Localized.Of("Allalin could not reach the server. Check the network connection, and the host or endpoint address and port, then try again."),
        ErrorReason.NotFound => Localized.Of("The server answered, but nothing it holds is named by these details. Check the bucket, container or directory - and for S3-compatible storage, the region as well."),
        _ => Localized.Of("The connection failed, and Allalin could not tell from the answer why."),
    };

    /// <summary>The headline, then the storage's own words when there are any.</summary>
    public static string Compose(string headline, string? detail) =>
        string.IsNullOrWhiteSpace(detail) ? headline : headline + " " + detail.Trim();
}
