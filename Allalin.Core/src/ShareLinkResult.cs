namespace Allalin.Core;

/// <summary>
/// The outcome of asking the service to publish a sharing link: either the link itself, when it was
/// accepted, or the reason it was refused or could not be created. Both cases are modeled here
/// rather than thrown, so a caller can present the refusal directly.
/// </summary>
public sealed class ShareLinkResult
{
    /// <summary>
    /// A non-null _url is the only marker of success. Failed always passes null here, and Created
    /// never does.
    /// </summary>
    private readonly Uri? _url;

    private ShareLinkResult(Uri? url, DateTimeOffset? expiresAt, ErrorReason? reason, string? errorMessage)
    {
        _url = url;
        ExpiresAt = expiresAt;
        Reason = reason;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Whether a link was created successfully. When false, <see cref="Reason"/> and
    /// <see cref="ErrorMessage"/> say why.
    /// </summary>
    public bool IsSuccess => _url is not null;

    /// <summary>
    /// The moment the created link stops working; <c>null</c> when no link was created.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; }

    /// <summary>
    /// Why the request was refused; <c>null</c> when a link was created successfully.
    /// </summary>
    public ErrorReason? Reason { get; }

    /// <summary>
    /// A human-readable description of the failure; <c>null</c> when a link was created.
    /// </summary>
    public string? ErrorMessage { get; }

    /// <summary>
    /// A successful result holding the new link, which must be an absolute http or https URL.
    /// </summary>
    public static ShareLinkResult Created(Uri url, DateTimeOffset expiresAt)
    {
        // Any absolute URL whose scheme is not http or https is rejected, and relative URIs are
        // rejected too.
        ArgumentNullException.ThrowIfNull(url, nameof(url));
            if (!url.IsAbsoluteUri || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
            {
                throw new ArgumentException("A share link must be an absolute http or https URL.", nameof(url));
            }
            // Stored in UTC so that ExpiresAt formats the same way whatever offset the caller
            // passed.
            return new ShareLinkResult(url, expiresAt.ToUniversalTime(), null, null);
    }

    /// <summary>
    /// A failed result carrying <paramref name="reason"/> and a human-readable
    /// <paramref name="errorMessage"/>.
    /// </summary>
    public static ShareLinkResult Failed(ErrorReason reason, string errorMessage)
    {
        // A cast integer that is not a defined member would otherwise reach callers as a Reason.
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason), reason, "Not a defined ErrorReason.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(errorMessage, nameof(errorMessage));
        return new ShareLinkResult(null, null, reason, errorMessage);
    }

    /// <summary>
    /// The created link, or throws <see cref="InvalidOperationException"/> when this result is a
    /// failure. Callers should check <see cref="IsSuccess"/> first.
    /// </summary>
    public Uri GetUrl() => _url ?? throw new InvalidOperationException("No share link was created: " + ErrorMessage);

    /// <summary>
    /// A redacted description that never exposes the link URL itself, so logging a result
    /// cannot leak the very secret the link holds.
    /// </summary>
    public override string ToString() => IsSuccess
        ? $"ShareLinkResult {{ Created, ExpiresAt = {ExpiresAt:O}, Url = [redacted] }}"
        : $"ShareLinkResult {{ Failed, Reason = {Reason} }}";
}
